using System.IO;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.OBTANOR;

namespace BRIVOTEC.Consensus.Serialization
{
    /// <summary>
    /// Encodes a master list as stored by the database and carried by master messages: key,
    /// sequence, timestamp, members and attachments. The earlier versions (Previous) are not
    /// encoded. The list is read exactly, so bytes after it (padding of a fixed-size column) are
    /// ignored.
    /// </summary>
    public class MasterListSerializer
    {
        public const ushort CurrentVersion = 4761;

        public byte[] Serialize(MasterList masterlist)
        {
            using (var memory = new MemoryStream())
            {
                using (var writer = new NetworkFrameWriter(memory, true))
                {
                    Write(writer, masterlist);
                }
                return memory.ToArray();
            }
        }

        public MasterList Deserialize(byte[] bytes)
        {
            using (var memory = new MemoryStream(bytes))
            using (var reader = new NetworkFrameReader(memory, true))
            {
                return Read(reader);
            }
        }

        internal static void Write(NetworkFrameWriter writer, MasterList masterlist)
        {
            writer.Write(CurrentVersion);
            writer.WriteBuffer(masterlist.ConsensusKey.Bytes);
            writer.Write(masterlist.Sequence);
            writer.WriteTimestamp(masterlist.Timestamp);
            writer.WriteAddressList(masterlist.Members);
            writer.WriteRecordCount(masterlist.Attachments.Length);
            foreach (var attachment in masterlist.Attachments)
            {
                writer.WriteBuffer(CUBE4450Serializer.Instance.SerializeToArray(attachment));
            }
        }

        internal static MasterList Read(NetworkFrameReader reader)
        {
            var version = reader.ReadUInt16();
            if (version != CurrentVersion)
                throw new InvalidDataException($"E4761-12: master list version {version} was not supported.");
            var key = ConsensusKeyFactory.FromBytes(reader.ReadBuffer());
            var sequence = reader.ReadInt64();
            var timestamp = reader.ReadTimestamp();
            var members = reader.ReadAddressList().ToArray();
            var attachments = new AttachParameters[reader.ReadRecordCount()];
            for (int i = 0; i < attachments.Length; i++)
            {
                attachments[i] = CUBE4450Serializer.Instance.DeserializeFromBuffer<AttachParameters>(reader.ReadBuffer());
            }
            return new MasterList(key, members, sequence, timestamp, attachments);
        }
    }
}
