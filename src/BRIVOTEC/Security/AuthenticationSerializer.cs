/*
 * Encodes and decodes an authentication frame as a version byte, then a varint of presence flags,
 * then only the fields whose flags are set, in a fixed order. The public stream methods wrap the
 * private writer and reader methods. Serializing builds the whole frame in memory before copying
 * it to the target stream.
 */
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security.Data;
using Serialization.OBTANOR;
using System.IO;

namespace BRIVOTEC.Security {
    /// <summary>
    /// Serializes authentication frames.
    /// </summary>
    public class AuthenticationSerializer {


        /// <summary>
        /// Serializes an authentication frame to a stream.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="s"></param>
        public static void Serialize(AuthenticationFrame data,
            Stream s) {
            // The frame is fully written to this memory buffer first, so the caller's stream only
            // receives it in a single copy once encoding has finished.
            using (var body = new MemoryStream())
            using (var writer = new NetworkFrameWriter(body, true)) {
                Serialize(data, writer);
                // Rewinding is required because the writer leaves the position at the end of the
                // buffer, and CopyTo would then copy nothing.
                body.Position = 0L;
                body.CopyTo(s);
            }
        }


        /// <summary>
        /// Deserializes an authentication frame from a stream.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static AuthenticationFrame Deserialize(Stream s) {
            var result = new AuthenticationFrame();
            using (var reader = new NetworkFrameReader(s, true)) {
                result = Deserialize(reader);
            }
            return result;
        }


        /// <summary>
        /// Serializes the frame to a writer.
        /// </summary>
        /// <param name="writer"></param>
        private static void Serialize(AuthenticationFrame data, NetworkFrameWriter writer) {
            // Flag bits: 0x01 ProtocolID, 0x02 ProtocolData, 0x04 Disposition, 0x08 ErrorMessage;
            // zero or null fields are left out. Example: ProtocolID 3 and ErrorMessage "x" with
            // the rest empty gives 0x01|0x08 = 0x09, so only the id varint and the string follow
            // the flags.
            var actions = 0;
            actions |= data.ProtocolID != 0 ? 0x01 : 0;
            actions |= data.ProtocolData != null ? 0x02 : 0;
            actions |= data.Disposition != 0 ? 0x04 : 0;
            actions |= data.ErrorMessage != null ? 0x08 : 0;
            writer.Write((byte)2);
            writer.WriteVarInt32(actions);
            if ((actions & 0x01) != 0) writer.WriteVarInt32(data.ProtocolID);
            if ((actions & 0x02) != 0) writer.WriteBuffer(data.ProtocolData);
            if ((actions & 0x04) != 0) writer.WriteVarInt32(data.Disposition);
            if ((actions & 0x08) != 0) writer.Write(data.ErrorMessage);
        }


        private static AuthenticationFrame Deserialize(NetworkFrameReader reader) {
            // Consumes the version byte so that the flags varint is read from the right position.
            var ver = reader.ReadByte();
            var actions = reader.ReadVarInt32();
            var data = new AuthenticationFrame();
            // Fields must be read in the same order and with the same bit meanings used when
            // writing; any field whose bit is clear keeps the default from the new frame.
            if ((actions & 0x01) != 0) data.ProtocolID = reader.ReadVarInt32();
            if ((actions & 0x02) != 0) data.ProtocolData = reader.ReadBuffer();
            if ((actions & 0x04) != 0) data.Disposition = reader.ReadVarInt32();
            if ((actions & 0x08) != 0) data.ErrorMessage = reader.ReadString();
            return data;
        }
    }
}
