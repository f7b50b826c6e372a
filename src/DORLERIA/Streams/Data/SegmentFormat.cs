/*
 * Segment formats: Content, the default, or LocatorData.
 */
namespace DORLERIA.Streams.Data
{
    public enum SegmentFormat
    {
        Content,
        LocatorData
    }
}
