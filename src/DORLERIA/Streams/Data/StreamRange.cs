/*
 * An offset and a length that mark a range within a stream.
 */
namespace DORLERIA.Streams.Data
{
    public class StreamRange
    {
        public long Offset;
        public long Length;
    }
}
