/*
 * Base for serializable records; Tag is the id written before the record's fields and mapped back
 * to its type when reading.
 */
namespace Serialization.NBCompact
{
    public abstract class NBCompactRecord
    {
        public abstract int Tag { get; }
    }
}
