/*
 * Persisted element codes numbered implicitly 0 to 4, so reordering members changes their values.
 */
using Common;

namespace DORLERIA.Streams.Data
{
    [PersistedEnumValues()]
    public enum ElementCode
    {
        Unused,
        ContentKey,
        ContentLength,
        RepositoryURI,
        SegmentMap
    }
}
