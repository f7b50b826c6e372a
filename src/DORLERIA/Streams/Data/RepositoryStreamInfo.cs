/*
 * Plain data about one repository stream: key, owning repository, segment format, length, nesting
 * level and occurrence count.
 */
namespace DORLERIA.Streams.Data
{
    public class RepositoryStreamInfo
    {
        public byte[] StreamKey;
        public object Repository;
        public SegmentFormat Format;
        public long Length;
        public int NestingLevel;
        public int OccurenceCount;
    }
}
