using System;
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Serialization
{
    /// <summary>
    /// The header frame of a contingent control exchange: version, kind (request or response)
    /// and a flags byte telling which strings follow. Content named by the response header's
    /// ContentType may follow the frame in the same stream, so the frame is read exactly.
    /// </summary>
    public static class ControlFrameSerializer
    {
        public const ushort CurrentVersion = 4784;

        private const byte RequestKind = 1;
        private const byte ResponseKind = 2;

        public static void Serialize(Stream output, object header)
        {
            using (var writer = new NetworkFrameWriter(output, true))
            {
                writer.Write(CurrentVersion);
                switch (header)
                {
                    case ControlRequestHeader request:
                        writer.Write(RequestKind);
                        WriteStrings(writer, request.Action);
                        break;
                    case ControlResponseHeader response:
                        writer.Write(ResponseKind);
                        WriteStrings(writer, response.ErrorMessage, response.ContentType);
                        break;
                    default:
                        throw new NotSupportedException("E4784-11: control frame [" + header + "] was not supported.");
                }
            }
        }

        /// <summary>
        /// A ControlRequestHeader or a ControlResponseHeader.
        /// </summary>
        public static object Deserialize(Stream input)
        {
            using (var reader = new NetworkFrameReader(input, true))
            {
                var version = reader.ReadUInt16();
                if (version != CurrentVersion)
                    throw new NotSupportedException($"E4784-12: control frame version {version} was not supported.");
                var kind = reader.ReadByte();
                switch (kind)
                {
                    case RequestKind:
                        var strings = ReadStrings(reader, 1);
                        return new ControlRequestHeader { Action = strings[0] };
                    case ResponseKind:
                        strings = ReadStrings(reader, 2);
                        return new ControlResponseHeader { ErrorMessage = strings[0], ContentType = strings[1] };
                    default:
                        throw new InvalidDataException($"E4784-13: control frame kind {kind} was not known.");
                }
            }
        }

        // Bit i of the flags byte tells that string i is present (not null).
        private static void WriteStrings(NetworkFrameWriter writer, params string[] values)
        {
            int flags = 0;
            for (int i = 0; i < values.Length; i++) flags |= values[i] == null ? 0 : 1 << i;
            writer.Write((byte)flags);
            foreach (var value in values)
            {
                if (value != null) writer.Write(value);
            }
        }

        private static string[] ReadStrings(NetworkFrameReader reader, int count)
        {
            int flags = reader.ReadByte();
            var result = new string[count];
            for (int i = 0; i < count; i++)
            {
                if ((flags & (1 << i)) != 0) result[i] = reader.ReadString();
            }
            return result;
        }
    }
}
