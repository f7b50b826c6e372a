using Serialization.BER;
using MIBEVIA.Data;

namespace MIBEVIA.Serialization
{
    /// <summary>
    /// A block as DER bytes (the form VxDerSerializer gives it); signatures hash these bytes.
    /// </summary>
    public static class BlockSerializerDER
    {
        public static byte[] SerializeToArray(Block block) => VxDerSerializer.EncodeBlock(block).GetOuterBytes();

        public static Block DeserializeFromArray(byte[] data) => VxDerSerializer.DecodeBlock(BERNode.Parse(data));
    }
}
