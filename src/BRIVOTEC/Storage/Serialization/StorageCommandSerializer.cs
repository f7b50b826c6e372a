/*
 * Serializes storage commands and results to a stream as a type byte, an envelope bitmask byte,
 * and then only the fields whose bits are set. Commands and results are mapped between concrete
 * classes and SerializationIdentifier values in both directions, and an unknown type or identifier
 * throws NotSupportedException. Fields left at their defaults are omitted, so deserialization
 * leaves them at the new object's defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Abstract;
using BRIVOTEC.Storage.Exceptions;
using Serialization.OBTANOR;

namespace BRIVOTEC.Storage.Serialization
{
    public class StorageCommandSerializer
    {
        /// <summary>
        /// Bit 0x1 marks a non-null ContentKey and bit 0x2 a positive ContentLength. For example, a
        /// key with length 0 gives envelope 0x1, so only the key is written and the reader's length
        /// stays 0. A negative length is also dropped and reads back as 0.
        /// </summary>
        public void SerializeParameters(Stream s, StorageCommand p)
        {
            int envelope = 0;
            
            using (MessageWriter w = new MessageWriter(s, true))
            {
                envelope |= p.ContentKey == null ? 0x0 : 0x1;
                envelope |= p.ContentLength <= 0 ? 0x0 : 0x2;

                w.Write(GetCommandIdentifier(p));
                w.Write((byte)envelope);

                // Field order must match the bit order that DeserializeParameters reads.
                if ((1 & envelope) != 0) w.WriteBuffer(p.ContentKey);
                if ((2 & envelope) != 0) w.WriteVarInt64(p.ContentLength);
            }
        }

        /// <summary>
        /// Reads the identifier first so the correct concrete command is created before its fields
        /// are filled.
        /// </summary>
        public StorageCommand DeserializeParameters(Stream s)
        {
            int envelope;
            StorageCommand result;

            using (MessageReader r = new MessageReader(s, true))
            {
                result = GetStorageCommand((SerializationIdentifier)r.ReadByte());
                envelope = r.ReadByte();

                if ((1 & envelope) != 0) result.ContentKey = r.ReadBuffer();
                if ((2 & envelope) != 0) result.ContentLength = r.ReadVarInt64();
            }

            return result;
        }

        /// <summary>
        /// Bits are 0x1 for nonzero BytesReceived, 0x2 for non-empty Locators, 0x4 for nonzero
        /// Status and 0x8 for non-null ErrorMessage. For example, Status 3 with a message and
        /// nothing else gives 0x4|0x8 = 0x0C. An empty-string message is still written, while a
        /// null or empty locator list reads back as null.
        /// </summary>
        public void SerializeResult(Stream s, StorageActionResult argument)
        {
            int envelope = 0;
            
            using (MessageWriter w = new MessageWriter(s, true))
            {
                envelope |= argument.BytesReceived == 0 ? 0x0 : 0x1;
                envelope |= IsEmptyList(argument.Locators) ? 0x0 : 0x2;
                envelope |= argument.Status == 0 ? 0x0 : 0x4;
                envelope |= argument.ErrorMessage == null ? 0x0 : 0x8;

                w.Write(GetResultIdentifier(argument));
                w.Write((byte)envelope);

                // BytesReceived and Status go out through Write overloads for their long and int
                // types, and DeserializeResult reads them with ReadInt64 and ReadInt32; changing
                // either field type breaks that pairing.
                if ((1 & envelope) != 0) w.Write(argument.BytesReceived);
                if ((2 & envelope) != 0) WriteLocatorList(w, argument.Locators);
                if ((4 & envelope) != 0) w.Write(argument.Status);
                if ((8 & envelope) != 0) w.Write(argument.ErrorMessage);
            }
        }

        public StorageActionResult DeserializeResult(Stream s)
        {
            int envelope;
            StorageActionResult result;

            using (MessageReader r = new MessageReader(s, true))
            {
                result = GetStorageResult((SerializationIdentifier)r.ReadByte());
                envelope = r.ReadByte();

                if ((1 & envelope) != 0) result.BytesReceived = r.ReadInt64();
                if ((2 & envelope) != 0) result.Locators = ReadContentLocatorList(r).ToList();
                if ((4 & envelope) != 0) result.Status = r.ReadInt32();
                if ((8 & envelope) != 0) result.ErrorMessage = r.ReadString();
            }

            return result;
        }

        /// <summary>
        /// Reads a record count followed by that many addresses, each as a StorageContentLocator.
        /// The enumeration is lazy, so the ToList in DeserializeResult consumes it while the reader
        /// is still open.
        /// </summary>
        private IEnumerable<IContentLocator> ReadContentLocatorList(MessageReader reader)
        {
            int count = reader.ReadRecordCount();
            for (int i = 0; i < count; i++)
            {
                yield return ReadContentLocator(reader);
            }
        }

        /// <summary>
        /// No type byte precedes the address here, unlike in ContentLocatorSerializer, so only
        /// plain storage locators fit this format.
        /// </summary>
        private IContentLocator ReadContentLocator(MessageReader reader)
        {
            StorageContentLocator scl = new StorageContentLocator();
            scl.Location = reader.ReadAddress();
            return scl;
        }

        private void WriteLocatorList(MessageWriter writer, List<IContentLocator> locators)
        {
            writer.WriteRecordCount(locators.Count);

            foreach (IContentLocator locator in locators)
            {
                WriteContentLocator(writer, locator);
            }
        }

        /// <summary>
        /// Any locator other than StorageContentLocator, including a ContentLocatorCollection,
        /// throws NotSupportedException.
        /// </summary>
        private void WriteContentLocator(MessageWriter writer, IContentLocator locator)
        {
            if (locator is StorageContentLocator scl)
            {
                writer.WriteAddress(scl.Location);
            }
            else
            {
                throw new NotSupportedException("E4079-10: content locator [" + locator +"] was not supported.");
            }
        }

        private Boolean IsEmptyList<T>(List<T> argument)
        {
            return (argument == null) || (argument.Count == 0);
        }

        /// <summary>
        /// The parameter is typed object, so any value reaches the switch; only the two relay
        /// parameter classes map to an identifier.
        /// </summary>
        private byte GetCommandIdentifier(object p)
        {
            SerializationIdentifier id;

            switch(p)
            {
                case PutRelayParameters prp:
                    id = SerializationIdentifier.PutCommand;
                    break;

                case GetRelayParameters grp:
                    id = SerializationIdentifier.GetCommand;
                    break;

                default:
                    throw new NotSupportedException("E4078-04: command [" + p + "] was not supported.");
            }

            return (byte)id;
        }

        private byte GetResultIdentifier(StorageActionResult p)
        {
            SerializationIdentifier id;

            switch(p)
            {
                case PutRelayResult prr:
                    id = SerializationIdentifier.PutResult;
                    break;

                case GetRelayResult grr:
                    id = SerializationIdentifier.GetResult;
                    break;

                default:
                    throw new NotSupportedException("E4078-07: result [" + p + "] was not supported.");
            }

            return (byte)id;
        }

        /// <summary>
        /// Inverse of GetCommandIdentifier; the envelope fields are filled onto the returned
        /// instance.
        /// </summary>
        private StorageCommand GetStorageCommand(SerializationIdentifier id)
        {
            switch(id)
            {
                case SerializationIdentifier.PutCommand:
                    return new PutRelayParameters();

                case SerializationIdentifier.GetCommand:
                    return new GetRelayParameters();

                default:
                    throw new NotSupportedException("E4078-05: command [" + id + "] was not supported.");
            }
        }

        /// <summary>
        /// Inverse of GetResultIdentifier, creating the empty result object that DeserializeResult
        /// fills.
        /// </summary>
        private StorageActionResult GetStorageResult(SerializationIdentifier id)
        {
            switch(id)
            {
                case SerializationIdentifier.PutResult:
                    return new PutRelayResult();

                case SerializationIdentifier.GetResult:
                    return new GetRelayResult();

                default:
                    throw new NotSupportedException("E4078-06: result [" + id + "] was not supported.");
            }
        }
    }
}
