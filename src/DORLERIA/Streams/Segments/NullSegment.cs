/*
 * A segment type with no data and no overrides of its own.
 */
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    internal class NullSegment : StreamSegment
    {
        public NullSegment()
        {
        }
    }
}
