/*
 * A serializable description of stored content: its length, key, repository location, segment list
 * and indirection level.
 */
namespace DORLERIA.Streams.Data
{
    public class LocatorData
    {
        public long ContentLength;
        public byte[] ContentKey;
        public string RepositoryURI;
        public SegmentData[] Segments;
        public int IndirectionLevel;

    }
}
