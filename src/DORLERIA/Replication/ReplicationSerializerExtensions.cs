/*
 * Writes and reads ReplicationElementTag values as variable-length integers, the form the
 * serializer uses for every record and field tag.
 */
using DORLERIA.Replication.Data;
using DORLERIA.Streams.Serialization;

namespace DORLERIA.Replication
{
    internal static class ReplicationSerializerExtensions
    {
        public static void WriteTag(this SerializationWriter writer, ReplicationElementTag tag)
        {
            writer.WriteVarInteger((int)tag);
        }
        public static ReplicationElementTag ReadTag(this SerializationReader reader)
        {
            return (ReplicationElementTag)(int)reader.ReadVarInteger();
        }
    }
}
