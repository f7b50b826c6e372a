/*
 * Persisted segment codes numbered implicitly 0 to 12, so inserting or reordering members shifts
 * every later value; new codes belong at the end.
 */
using Common;

namespace DORLERIA.Streams.Data
{
    [PersistedEnumValues()]
    public enum SegmentCode
    {
        FileLength,
        Format,
        FileOffset,
        StreamOffset,
        StreamLength,
        ContentKey,
        StreamKey,
        ProtectionMethod,
        CompressionMethod,
        RepositoryURI,
        Locator,
        ContentOffset,
        ContentLength
    }
}
