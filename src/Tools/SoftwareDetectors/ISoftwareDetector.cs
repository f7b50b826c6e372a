/*
 * Contract exposing software's display name and version, an executable string for an argument, and
 * properties by key.
 */
namespace Tools.SoftwareDetectors
{
    public interface ISoftwareDetector
    {
        string DisplayName { get; }

        string Version { get; }

        string GetExecutable(object argument);

        object GetProperty(string key);
    }
}
