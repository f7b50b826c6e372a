/*
 * Converts content locators to and from bytes as a tree. Each locator starts with a type byte: a
 * storage locator then holds one network address, and a collection holds a record count followed
 * by that many locators, each serialized the same way. Serialize and Deserialize wrap this
 * recursion around an in-memory stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Storage.Serialization
{
    public class ContentLocatorSerializer
    {
        public IContentLocator Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (NetworkFrameReader reader = new NetworkFrameReader(ms, Encoding.UTF8, false))
                {
                    IContentLocator loc = DeserializeLocator(reader);

                    return loc;
                }
            }
        }

        public byte[] Serialize(IContentLocator locator)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (NetworkFrameWriter writer = new NetworkFrameWriter(ms, false))
                {
                    SerializeLocator(writer, locator);

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Dispatches on the runtime type; any other IContentLocator, or null, throws
        /// NotSupportedException.
        /// </summary>
        private void SerializeLocator(NetworkFrameWriter writer, IContentLocator locator)
        {
            if(locator is ContentLocatorCollection clc)
            {
                SerializeContentLocatorCollection(writer, clc);
                return;
            }

            if(locator is StorageContentLocator scl)
            {
                SerializeStorageContentLocator(writer, scl);
                return;
            }

            throw new NotSupportedException("E4081-08: locator [" + locator + "] serialization was not supported.");
        }

        /// <summary>
        /// The leading byte picks the decoder, and unknown values throw NotSupportedException. Data
        /// written by SerializeLocator with the same identifiers therefore round-trips.
        /// </summary>
        private IContentLocator DeserializeLocator(NetworkFrameReader reader)
        {
            byte id = reader.ReadByte();

            switch(id)
            {
                case (byte)SerializationIdentifier.LocatorList:
                    return DeserializeLocatorCollection(reader);

                case (byte)SerializationIdentifier.StorageLocator:
                    return DeserializeStorageLocator(reader);

                default:
                    throw new NotSupportedException("E4753-07: CUBE storage locator type " + id + " was not supported.");
            }
        }

        /// <summary>
        /// The type byte comes first so DeserializeLocator can choose the matching reader.
        /// </summary>
        private void SerializeStorageContentLocator(NetworkFrameWriter writer, StorageContentLocator scl)
        {
            writer.Write((byte)SerializationIdentifier.StorageLocator);
            writer.WriteAddress(scl.Location);
        }

        /// <summary>
        /// Reads only the address, because DeserializeLocator has already consumed the type byte.
        /// </summary>
        private IContentLocator DeserializeStorageLocator(NetworkFrameReader reader)
        {
            StorageContentLocator scl = new StorageContentLocator();
            scl.Location = reader.ReadAddress();
            return scl;
        }

        /// <summary>
        /// Elements must be non-null. For example, a collection of two storage locators writes the
        /// list byte, count 2, then the storage byte and an address twice.
        /// </summary>
        private void SerializeContentLocatorCollection(NetworkFrameWriter writer, ContentLocatorCollection c)
        {
            writer.Write((byte)SerializationIdentifier.LocatorList);
            writer.WriteRecordCount(c.Elements.Count);

            foreach (var elem in c.Elements)
            {
                SerializeLocator(writer, elem);
            }
        }

        /// <summary>
        /// Recursion lets collections nest to any depth; a count of zero yields an empty, non-null
        /// Elements list.
        /// </summary>
        private IContentLocator DeserializeLocatorCollection(NetworkFrameReader reader)
        {
            int count = reader.ReadRecordCount();
            ContentLocatorCollection clc = new ContentLocatorCollection();
            clc.Elements = new System.Collections.Generic.List<IContentLocator>();
            
            for (int i = 0; i<count; i++)
            {
                clc.Elements.Add(DeserializeLocator(reader));
            }
            return clc;
        }
    }
}
