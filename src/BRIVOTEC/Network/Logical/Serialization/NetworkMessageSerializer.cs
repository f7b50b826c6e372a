/*
 * Converts the four network-layer messages to and from bytes, choosing by runtime type when
 * writing and by MessageType.TypeID when reading. Every encoding starts with one flags byte whose
 * bits mark which fields follow. Fields that are null, zero or empty are left out and come back as
 * defaults, so an empty list is read back as null. Network status contents are wrapped in tagged
 * byte buffers; service-resolver records are the only kind wrapped here, and they nest endpoint
 * descriptors. Each Deserialize method must read fields in exactly the order and width its
 * Serialize counterpart writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;

using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Logical.Serialization
{
    public class NetworkMessageSerializer : IMessageSerializer
    {
        public void Serialize(
            MessageWriter writer, Message message)
        {
            // The first matching type wins; any unmatched message throws NotSupportedException.
            if (message is NetworkStatusMessage nes)
            {
                SerializeNetworkStatus(writer, nes);
            }
            else if (message is TransmissionStatusMessage tsm)
            {
                SerializeTransmissionStatus(writer, tsm);
            }
            else if (message is AuthenticationMessage ahm)
            {
                SerializeAuthentication(writer, ahm);
            }
            else if (message is ServiceStatusMessage srm)
            {
                SerializeServiceStatus(writer, srm);
            }
            else
            {
                throw new NotSupportedException(
                    "E3967-08: message [" + message +
                    "] serialization was not supported by [" +
                    GetType().Name + "].");
            }
        }

        /// <summary>
        /// The payload carries no type of its own, so the caller must supply the MessageType read
        /// elsewhere.
        /// </summary>
        public Message Deserialize(
            MessageType type, MessageReader reader)
        {
            Message message;

            // Identifiers: 0x0100 network status, 0x0101 transmission status, 0x0102 service
            // status, 0x0104 authentication; any other value throws.
            switch (type.TypeID)
            {
                case NetworkStatusMessage.TypeID:
                    message = DeserializeNetworkStatus(reader);
                    break;
                case TransmissionStatusMessage.TypeID:
                    message = DeserializeTransmissionStatus(reader);
                    break;
                case AuthenticationMessage.TypeID:
                    message = DeserializeAuthentication(reader);
                    break;
                case ServiceStatusMessage.TypeID:
                    message = DeserializeServiceStatus(reader);
                    break;
                default:
                    throw new NotSupportedException(
                        "E3967-12: message-type [" + type +
                            "] was not supported.");
            }

            return message;
        }

        private void SerializeNetworkStatus(
            MessageWriter writer, NetworkStatusMessage message)
        {
            int flags = 0;
            // A null list is treated as empty, so neither writes a contents section.
            var contents = message.Contents ?? new List<object>();

            // Bit 1 marks UserText and bit 2 a non-empty content list; for example, text with no
            // contents gives flags 1.
            flags |= message.UserText == null ? 0 : 1;
            flags |= 0 < contents.Count ? 2 : 0;

            writer.Write((byte)flags);

            if (0 != (1 & flags)) writer.Write(message.UserText);

            if (0 != (2 & flags))
            {
                // The count is written as 16 bits, matching ReadUInt16 in
                // DeserializeNetworkStatus.
                writer.Write((ushort)contents.Count);

                foreach (var iterator in contents)
                {
                    object argument = iterator;

                    // An item that is already a NetworkStatusElement is written as tag plus
                    // buffer. Any other item is converted once and the loop then writes the
                    // resulting element. This path also re-sends elements that were kept undecoded
                    // when read.
                    while (true)
                    {
                        if (argument is NetworkStatusElement element)
                        {
                            writer.Write((ushort)element.Tag);
                            writer.WriteBuffer(element.Data);
                            break;
                        }

                        // Throws NotSupportedException for anything other than a
                        // ServiceResolverElement, so the loop ends after at most one conversion.
                        argument = SerializeNetworkStatusElement(argument);
                    }
                }
            }
        }

        private NetworkStatusElement SerializeNetworkStatusElement(
            object argument)
        {
            var element = new NetworkStatusElement();
            // The only tag produced here; it matches the one case DeserializeNetworkStatusElement
            // decodes.
            element.Tag = NetworkStatusIdentifier.ServiceResolver;

            using (var memory = new MemoryStream())
            {
                // The record is written into its own memory stream so it travels as one byte
                // buffer, which lets a reader keep unknown tags as raw bytes.
                using (var writer = new MessageWriter(memory, false))
                {
                    if (argument is ServiceResolverElement sre)
                    {
                        SerializeServiceResolver(writer, sre);
                    }
                    else
                    {
                        throw new NotSupportedException(
                            "E3988-04: network status element [" +
                            argument + "] was not supported.");
                    }
                }

                // Taken after the writer's using block has ended and the writer has been disposed.
                element.Data = memory.ToArray();
            }

            return element;
        }

        private NetworkStatusMessage DeserializeNetworkStatus(
            MessageReader reader)
        {
            int flags, count;
            var message = new NetworkStatusMessage();

            flags = reader.ReadByte();

            if (0 != (1 & flags)) message.UserText = reader.ReadString();

            if (0 != (2 & flags))
            {
                count = reader.ReadUInt16();

                for (int index = 0; index < count; index++)
                {
                    var element = new NetworkStatusElement();
                    element.Tag = (NetworkStatusIdentifier)reader.ReadUInt16();
                    element.Data = reader.ReadBuffer();

                    // Each decoded item is appended in wire order.
                    message = message.WithContent(
                        DeserializeNetworkStatusElement(element));
                }
            }

            return message;
        }

        private object DeserializeNetworkStatusElement(
            NetworkStatusElement element)
        {
            object result;

            using (var memory = new MemoryStream(element.Data))
            {
                using (var reader = new MessageReader(memory, false))
                {
                    switch (element.Tag)
                    {
                        case NetworkStatusIdentifier.ServiceResolver:
                            result = DeserializeServiceResolver(reader);
                            break;
                        default:
                            // An unknown tag is not an error: a warning is logged and the raw
                            // element is kept in Contents, so serializing the message again writes
                            // it back unchanged.
                            Common.Log.CreateWarning()
                                .WithHeader(
                                    "W3988-07: network status element " +
                                    element.Tag.ToString() + " was not decoded.")
                                .Submit();
                            result = element;
                            break;
                    }
                }
            }

            return result;
        }

        private void SerializeServiceResolver(
            MessageWriter writer, ServiceResolverElement element)
        {
            int flags = 0;

            // Bits: 1 Action, 2 ServiceName, 4 non-empty Endpoints, 8 MaximumDepth. Example:
            // action set, name set, no endpoints and depth 0 give flags 3, followed by the action
            // byte and the name.
            flags |= (int)element.Action == 0 ? 0 : 1;
            flags |= element.ServiceName == null ? 0 : 2;
            flags |= IsEmptyList(element.Endpoints) ? 0 : 4;
            // ErrorMessage and StatusCode have no bit and are never written.
            flags |= element.MaximumDepth == 0 ? 0 : 8;

            writer.Write((byte)flags);

            // Action is written as a single byte, matching the ReadByte in
            // DeserializeServiceResolver.
            if (0 != (1 & flags)) writer.Write((byte)element.Action);
            if (0 != (2 & flags)) writer.Write(element.ServiceName);

            if (0 != (4 & flags))
            {
                writer.WriteRecordCount(element.Endpoints.Count);

                foreach (var iterator in element.Endpoints)
                {
                    SerializeServiceEndpointDescriptor(
                        writer, iterator);
                }
            }

            // MaximumDepth is written last, after the endpoints, as a 32-bit integer.
            if (0 != (8 & flags)) writer.Write(element.MaximumDepth);
        }

        private ServiceResolverElement DeserializeServiceResolver(
            MessageReader reader)
        {
            int flags = reader.ReadByte();
            var result = new ServiceResolverElement();

            if (0 != (1 & flags)) result.Action = (ServiceResolverAction)reader.ReadByte();
            if (0 != (2 & flags)) result.ServiceName = reader.ReadString();

            if (0 != (4 & flags))
            {
                int count = reader.ReadRecordCount();
                // When bit 4 is unset, Endpoints stays null rather than becoming an empty list.
                result.Endpoints = new List<ServiceEndpointDescriptor>();

                for (int index = 0; index < count; index++)
                {
                    result.Endpoints.Add(
                        DeserializeServiceEndpointDescriptor(reader));
                }
            }

            if (0 != (8 & flags))
            {
                result.MaximumDepth = reader.ReadInt32();
            }

            return result;
        }

        public void SerializeServiceEndpointDescriptor(
            MessageWriter writer, ServiceEndpointDescriptor sep)
        {
            // ExpirationTime is not encoded, so a deserialized descriptor has the default
            // DateTime.
            int flags = 0;

            flags |= IsEmptyList(sep.Bindings) ? 0 : 1;
            flags |= sep.Origin == null ? 0 : 2;

            // The service address comes before the flags byte and is always written; Bindings and
            // Origin follow only when bits 1 and 2 are set.
            writer.WriteAddress(sep.ServiceAddress);
            writer.Write((byte)flags);

            if (0 != (1 & flags))
            {
                writer.WriteRecordCount(sep.Bindings.Count);

                foreach (var iterator in sep.Bindings)
                {
                    writer.WriteAdapterData(iterator);
                }
            }

            if (0 != (2 & flags))
            {
                writer.WriteAddress(sep.Origin);
            }
        }

        public ServiceEndpointDescriptor DeserializeServiceEndpointDescriptor(
            MessageReader reader)
        {
            int flags;
            var result = new ServiceEndpointDescriptor();

            // Reads in the writer's order: address, flags, bindings, origin.
            result.ServiceAddress = reader.ReadAddress();
            flags = reader.ReadByte();

            if (0 != (1 & flags))
            {
                int count = reader.ReadRecordCount();
                result.Bindings = new List<AdapterData>();

                for (int index = 0; index < count; index++)
                {
                    result.Bindings.Add(
                        reader.ReadAdapterData());
                }
            }

            if (0 != (2 & flags))
            {
                result.Origin = reader.ReadAddress();
            }

            return result;
        }

        private TransmissionStatusMessage DeserializeTransmissionStatus(
            MessageReader reader)
        {
            int flags;
            var message = new TransmissionStatusMessage();

            flags = reader.ReadByte();

            // Widths mirror SerializeTransmissionStatus: the status code as 16 bits and the
            // session as 64 bits.
            if (0 != (1 & flags)) message.StatusCode = (TransmissionStatusCode)reader.ReadUInt16();
            if (0 != (2 & flags)) message.ReasonText = reader.ReadString();
            // The address list is copied into a new List.
            if (0 != (4 & flags)) message.AdapterList = new List<NetworkAddress>(reader.ReadAddressList());
            if (0 != (8 & flags)) message.Session = reader.ReadInt64();

            return message;
        }

        private void SerializeTransmissionStatus(
            MessageWriter writer, TransmissionStatusMessage message)
        {
            int flags = 0;

            flags |= message.StatusCode == 0 ? 0 : 1;
            flags |= message.ReasonText == null ? 0 : 2;
            // A null or empty adapter list both clear bit 4, so either one reads back as null.
            flags |= message.AdapterList == null || 0 >= message.AdapterList.Count ? 0 : 4;
            flags |= message.Session == 0 ? 0 : 8;

            writer.Write((byte)flags);

            if (0 != (1 & flags)) writer.Write((ushort)message.StatusCode);
            if (0 != (2 & flags)) writer.Write(message.ReasonText);

            if (0 != (4 & flags)) writer.WriteAddressList(message.AdapterList);
            if (0 != (8 & flags)) writer.Write(message.Session);
        }

        // MESSAGE SERIALIZATION
        private void SerializeAuthentication(
            MessageWriter writer, AuthenticationMessage authentication)
        {
            int flags = 0;

            // Casting to long tests each enum against zero whatever its underlying type. A zero
            // Action or Status is omitted and reads back as the zero value.
            flags |= 0L == (long)authentication.Action ? 0 : 1;
            flags |= 0L == (long)authentication.Status ? 0 : 2;
            flags |= null == authentication.Certificate ? 0 : 4;

            writer.Write((byte)flags);

            // Action and Status are written as 32-bit integers, matching ReadInt32 in
            // DeserializeAuthentication.
            if (0 != (1 & flags)) writer.Write((int)authentication.Action);
            if (0 != (2 & flags)) writer.Write((int)authentication.Status);
            if (0 != (4 & flags)) writer.WriteCertificate(authentication.Certificate);
        }

        private AuthenticationMessage DeserializeAuthentication(
            MessageReader reader)
        {
            int flags;
            var authentication = new AuthenticationMessage();

            flags = reader.ReadByte();

            if (0 != (1 & flags)) authentication.Action = (AuthenticationAction)reader.ReadInt32();
            if (0 != (2 & flags)) authentication.Status = (AuthenticationStatus)reader.ReadInt32();
            if (0 != (4 & flags)) authentication.Certificate = reader.ReadCertificate();

            return authentication;
        }

        private void SerializeServiceStatus(MessageWriter writer, ServiceStatusMessage servicestatus)
        {
            int flags = 0;

            // Same scheme: bit 1 for a non-zero status code written as 32 bits, bit 2 for error
            // text.
            flags |= 0L == (long)servicestatus.StatusCode ? 0 : 1;
            flags |= null == servicestatus.ErrorMessage ? 0 : 2;

            writer.Write((byte)flags);

            if (0 != (1 & flags)) writer.Write((int)servicestatus.StatusCode);
            if (0 != (2 & flags)) writer.Write(servicestatus.ErrorMessage);
        }

        private Message DeserializeServiceStatus(MessageReader reader)
        {
            int flags;
            var servicestatus = new ServiceStatusMessage();

            flags = reader.ReadByte();

            if (0 != (1 & flags)) servicestatus.StatusCode = (ServiceStatusCode)reader.ReadInt32();
            if (0 != (2 & flags)) servicestatus.ErrorMessage = reader.ReadString();

            return servicestatus;
        }

        /// <summary>
        /// Null and zero-count lists are treated alike, which is why empty lists are left out of
        /// every encoding.
        /// </summary>
        private static bool IsEmptyList<T>(List<T> argument) => null == argument || 0 == argument.Count;
    }
}
