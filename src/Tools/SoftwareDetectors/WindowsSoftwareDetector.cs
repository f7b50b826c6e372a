/*
 * Marker base class that adds nothing to the detector base.
 */
namespace Tools.SoftwareDetectors;

public abstract class WindowsSoftwareDetector : SoftwareDetector
{
}
