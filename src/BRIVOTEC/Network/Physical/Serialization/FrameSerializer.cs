using System;
using System.Collections.Generic;
using System.IO;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using Serialization.OBTANOR;

namespace BRIVOTEC.Network.Physical.Serialization
{
    /// <summary>
    /// Writes frames to and reads them from a connection's byte stream. A frame is a fixed
    /// prefix (marker, version, field bitmap, body length) followed by the body, whose fields
    /// are present as the bitmap says: channel numbers, flags, control elements and data.
    /// </summary>
    internal static class FrameSerializer
    {
        public const byte Marker = 0xB7;
        public const byte Version = 1;

        /// <summary>
        /// Marker, version, bitmap (ushort) and body length (int).
        /// </summary>
        public const int PrefixLength = 8;

        /// <summary>
        /// Largest body accepted; data slices are at most 4096 bytes, control elements are small.
        /// </summary>
        public const int MaximumBodyLength = 0x10_0000;

        //------------------------------------------------------------<WRITE>
        public static void WriteFrame(FrameHeader frame, Stream output)
        {
            FrameBitmap bitmap = 0;
            byte[] body;

            using (var ms = new MemoryStream())
            {
                using (var writer = new NetworkFrameWriter(ms, true))
                {
                    if (frame.SCN != 0) { bitmap |= FrameBitmap.SLCN; writer.Write(frame.SCN); }
                    if (frame.RCN != 0) { bitmap |= FrameBitmap.RLCN; writer.Write(frame.RCN); }
                    if (frame.Flags != 0) { bitmap |= FrameBitmap.Flags; writer.Write((byte)frame.Flags); }
                    if (0 < frame.ControlElements.Count)
                    {
                        bitmap |= FrameBitmap.ControlData;
                        writer.WriteRecordCount(frame.ControlElements.Count);
                        foreach (var element in frame.ControlElements)
                        {
                            WriteControl(writer, element);
                        }
                    }
                    if (frame.Data != null && 0 < frame.DataLength)
                    {
                        bitmap |= FrameBitmap.Data;
                        writer.WriteVarInt32(frame.DataLength);
                        writer.Write(frame.Data, frame.DataOffset, frame.DataLength);
                    }
                }
                body = ms.ToArray();
            }

            using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, true))
            {
                writer.Write(Marker);
                writer.Write(Version);
                writer.Write((ushort)bitmap);
                writer.Write(body.Length);
                writer.Write(body);
            }
        }

        private static void WriteControl(NetworkFrameWriter writer, object element)
        {
            switch (element)
            {
                case AdapterData adapterdata:
                    writer.Write((byte)ControlElementIdentifier.AdapterData);
                    writer.WriteAdapterData(adapterdata);
                    break;
                case RoutingData routingdata:
                    writer.Write((byte)ControlElementIdentifier.RoutingData);
                    var rules = routingdata.Rules ?? new RoutingRule[0];
                    writer.Write(routingdata.More);
                    writer.WriteRecordCount(rules.Length);
                    foreach (var rule in rules)
                    {
                        writer.WriteTimestamp(rule.Timestamp);
                        writer.WriteAddress(rule.Destination);
                        writer.Write(rule.Metric);
                    }
                    break;
                case RoutingAck routingack:
                    writer.Write((byte)ControlElementIdentifier.RoutingAck);
                    writer.WriteTimestamp(routingack.TimestampCommited);
                    break;
                case RelayMessage relay:
                    writer.Write((byte)ControlElementIdentifier.RelayMessage);
                    WriteRelay(writer, relay);
                    break;
                case DataAck dataack:
                    writer.Write((byte)ControlElementIdentifier.DataAck);
                    writer.Write(dataack.BufferAvailable);
                    break;
                default:
                    throw new NotSupportedException("E3970-06: control element [" + element + "] was not supported.");
            }
        }

        /// <summary>
        /// The relay header: type, presence flags, addresses, timestamps, hop count, then the
        /// optional authentication data, session and setup. The body follows on the channel.
        /// </summary>
        private static void WriteRelay(NetworkFrameWriter writer, RelayMessage relay)
        {
            int flags = 0;
            flags |= relay.AuthenticationData == null ? 0 : 1;
            flags |= relay.Session == 0 ? 0 : 2;
            flags |= relay.Setup == null ? 0 : 4;
            writer.Write((relay.Type ?? MessageType.Bare).TypeID);
            writer.Write((byte)flags);
            writer.WriteAddress(relay.Sender);
            writer.WriteAddress(relay.Recipient);
            writer.WriteTimestamp(relay.Timestamp);
            writer.WriteTimestamp(relay.RequestTimestamp);
            writer.WriteVarInt32(relay.Hop);
            if (0 != (1 & flags)) writer.WriteBuffer(relay.AuthenticationData);
            if (0 != (2 & flags)) writer.Write(relay.Session);
            if (0 != (4 & flags)) writer.Write(relay.Setup.NetworkDestination ?? String.Empty);
        }
        //------------------------------------------------------------</WRITE>

        //------------------------------------------------------------<READ>
        /// <summary>
        /// Reads the next whole frame at the stream's position. Returns null, with the position
        /// left where it was, when the frame is not complete yet; throws ProtocolErrorException on
        /// a damaged frame.
        /// </summary>
        public static FrameHeader ReadFrame(Stream input)
        {
            long start = input.Position;
            if (input.Length - start < PrefixLength)
            {
                return null;
            }

            var prefix = new byte[PrefixLength];
            input.Read(prefix, 0, PrefixLength);
            if (prefix[0] != Marker || prefix[1] != Version)
            {
                throw new ProtocolErrorException($"E3970-07: frame marker 0x{prefix[0]:X2}{prefix[1]:X2} was not valid.");
            }
            var bitmap = (FrameBitmap)BitConverter.ToUInt16(prefix, 2);
            int length = BitConverter.ToInt32(prefix, 4);
            if (length < 0 || MaximumBodyLength < length)
            {
                throw new ProtocolErrorException($"E3970-08: frame length {length} was not valid.");
            }
            if (input.Length - input.Position < length)
            {
                input.Position = start;
                return null;
            }

            var body = new byte[length];
            input.Read(body, 0, length);
            try
            {
                using (var ms = new MemoryStream(body, false))
                using (var reader = new NetworkFrameReader(ms, false))
                {
                    var frame = ReadBody(reader, bitmap);
                    if (ms.Position != ms.Length)
                    {
                        throw new ProtocolErrorException($"E3970-09: frame has {ms.Length - ms.Position} bytes left over.");
                    }
                    return frame;
                }
            }
            catch (Exception x) when (x is EndOfStreamException || x is InvalidDataException || x is ArgumentException)
            {
                throw new ProtocolErrorException("E3970-10: frame was damaged: " + x.Message);
            }
        }

        private static FrameHeader ReadBody(NetworkFrameReader reader, FrameBitmap bitmap)
        {
            var frame = new FrameHeader();
            if ((bitmap & FrameBitmap.SLCN) != 0) frame.SCN = reader.ReadUInt16();
            if ((bitmap & FrameBitmap.RLCN) != 0) frame.RCN = reader.ReadUInt16();
            if ((bitmap & FrameBitmap.Flags) != 0) frame.Flags = (FrameFlags)reader.ReadByte();
            if ((bitmap & FrameBitmap.ControlData) != 0)
            {
                int count = reader.ReadRecordCount();
                for (int i = 0; i < count; i++)
                {
                    frame.ControlElements.Add(ReadControl(reader));
                }
            }
            if ((bitmap & FrameBitmap.Data) != 0)
            {
                int length = reader.ReadVarInt32();
                if (length <= 0 || MaximumBodyLength < length)
                {
                    throw new InvalidDataException($"E3970-11: data length {length} was not valid.");
                }
                frame.Data = reader.ReadBytes(length);
                if (frame.Data.Length != length) throw new EndOfStreamException("E3970-12: frame data was truncated.");
                frame.DataOffset = 0;
                frame.DataLength = length;
            }
            return frame;
        }

        private static object ReadControl(NetworkFrameReader reader)
        {
            var id = (ControlElementIdentifier)reader.ReadByte();
            switch (id)
            {
                case ControlElementIdentifier.AdapterData:
                    return reader.ReadAdapterData();
                case ControlElementIdentifier.RoutingData:
                    var data = new RoutingData();
                    data.More = reader.ReadBoolean();
                    int count = reader.ReadRecordCount();
                    var rules = new List<RoutingRule>(Math.Min(count, 256));
                    for (int i = 0; i < count; i++)
                    {
                        var rule = new RoutingRule();
                        rule.Timestamp = reader.ReadTimestamp();
                        rule.Destination = reader.ReadAddress();
                        rule.Metric = reader.ReadInt32();
                        rules.Add(rule);
                    }
                    data.Rules = rules.ToArray();
                    return data;
                case ControlElementIdentifier.RoutingAck:
                    return new RoutingAck { TimestampCommited = reader.ReadTimestamp() };
                case ControlElementIdentifier.RelayMessage:
                    return ReadRelay(reader);
                case ControlElementIdentifier.DataAck:
                    return new DataAck(reader.ReadUInt16());
                default:
                    throw new ProtocolErrorException($"E3970-13: control element {(int)id} was not known.");
            }
        }

        private static RelayMessage ReadRelay(NetworkFrameReader reader)
        {
            var relay = new RelayMessage();
            relay.Type = new MessageType(reader.ReadUInt16());
            int flags = reader.ReadByte();
            relay.Sender = reader.ReadAddress();
            relay.Recipient = reader.ReadAddress();
            relay.Timestamp = reader.ReadTimestamp();
            relay.RequestTimestamp = reader.ReadTimestamp();
            relay.Hop = reader.ReadVarInt32();
            if (0 != (1 & flags)) relay.AuthenticationData = reader.ReadBuffer();
            if (0 != (2 & flags)) relay.Session = reader.ReadInt64();
            if (0 != (4 & flags)) relay.Setup = new RelaySetupData { NetworkDestination = reader.ReadString() };
            return relay;
        }
        //------------------------------------------------------------</READ>
    }
}
