/*
 * Record types that carry the digest and string tables; tags 1 and 2 are the ids
 * NBCompactDeserializer handles before consulting its type map.
 */
namespace Serialization.NBCompact
{

    internal class NBCompactDigestTable:NBCompactRecord
    {
        public override int Tag => 0x01;
        public byte[] Data;
    }

    internal class NBCompactStringTable:NBCompactRecord
    {
        public override int Tag => 0x02;
        public byte[] Data;
    }

}
