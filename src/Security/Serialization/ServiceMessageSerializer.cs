/*
 * Converts a ServiceMessage to and from BER as one SEQUENCE. The sequence holds a kind integer (1
 * for a request, 2 for a response), the interface type's short name, the method name, the handle,
 * and then each element in list order. Deserialize reads the same fields back and collects
 * elements until the sequence's end tag. Elements are written by runtime type but read back by
 * tag, so integers return as long, collections as List<object> and security methods as new
 * instances of the named type; ServiceMessage.Get adapts these to the requested types.
 */
#nullable enable

using Common;
using Security.Tickets;
using Security.Interfaces.KeyStores;

using Serialization.BER;
using System.Collections.Generic;
using System.IO;
using System;

namespace Security.Serialization
{
    public class ServiceMessageSerializer
    {
		// tag class are one of: UNIVERSAL / APPLICATION / CONTEXT_SCPECIFIC / PRIVATE

		public static readonly Tag KeyTag = new Tag(TagClass.APPLICATION, isStructure: true, number: 01);
		/// <summary>
		/// Carries only the SecurityMethod's type name, as a primitive UTF8 string.
		/// </summary>
		public static readonly Tag SecurityMethodTag = new Tag(TagClass.APPLICATION, isStructure: false, number: 02);
		/// <summary>
		/// A structure that wraps a KeyTag element, followed by a flags integer and a labels
		/// string.
		/// </summary>
		public static readonly Tag KeyInfoTag = new Tag(TagClass.APPLICATION, isStructure: true, number: 03);

		/// <summary>
		/// When set, Serialize logs the encoded document, pretty-printed, after each message.
		/// </summary>
		protected bool Verbose = false;

		public void Serialize(ServiceMessage message, Stream stream)
		{
			var writer = new BERWriter(stream);
			writer.WriteStartSequence();
			writer.WriteInteger((message is ServiceRequest)?1:2);
			writer.WriteUTF8String(message.InterfaceType.Name);
			writer.WriteUTF8String(message.MethodName);
			// A null handle is written as an empty string, so it reads back as empty, not null.
			writer.WriteUTF8String(message.Handle??string.Empty);

			foreach (var o in message.Elements)
			{
				SerializeElement(o, writer);
			}

			writer.WriteEndElement();

			if (this.Verbose)
			{
				Common.Log.CreateDebug().
					WithHeader("M2173-29: RKS message [{0}] serialized:", message).
					WithData(writer.DocumentNode.ToPrettyString()).
					Submit();
			}
		}

		public ServiceMessage Deserialize(Stream stream)
		{
			var reader = new BERReader(stream);
			reader.ReadStartSequence();

			ServiceMessage message;

			switch(reader.ReadInt32())
			{
				case 1: message = new ServiceRequest(); break;
				case 2: message = new ServiceResponse(); break;
				default: throw new ArgumentException();
			}

			// Serialize writes Type.Name, so the name read here carries no namespace.
			message.InterfaceType = Common.PartialTypeResolver.Resolve(reader.ReadUTF8String());
			message.MethodName=reader.ReadUTF8String();
			message.Handle=reader.ReadUTF8String();
			Tag tag;

			// Elements are read until the outer sequence's end tag, so their count is whatever the
			// sender wrote.
			while (!(tag=reader.Read()).IsEndTag)
			{
				message.Elements.Add(DeserializeElement(tag, reader));
			}

			return message;
		}

		private void SerializeElement(object? element, BERWriter writer)
        {
            if (element == null)
            {
                writer.WriteNull();
            }
            else if (element is string)
            {
                writer.WriteUTF8String((string)element);
            }
            else if (element is byte[])
            {
                writer.WriteOctetString((byte[])element);
            }
            else if (element is long)
            {
                // Only a boxed long matches here. An int that is not an enum reaches the final
                // throw.
                writer.WriteInt64((long)element);
            }
            else if (element is Key)
            {
                SerializeKey((Key)element, writer);
            }
            else if (element is bool)
            {
                // True is written as 1 and false as 0 under the BOOLEAN tag, which
                // DeserializeElement maps through GetBooleanValue.
                writer.WriteInteger(((bool)element)?1:0, UniversalTags.BOOLEAN);
            }
            else if (element.GetType().IsEnum)
            {
				// Unboxing to int requires an int-based enum. The value is written as a plain
				// INTEGER and read back as a long, which ServiceMessage.Get turns back into the
				// enum.
				writer.WriteInteger((int)element);
            }
            else if (element is IEnumerable<object>)
            {
                // Arrays and lists of reference types match here through IEnumerable<object>
                // covariance. They are written as a SET_OF, with each item passed back through
                // SerializeElement.
                SerializeCollection((IEnumerable<object>)element, writer);
            }
			else if (element is SecurityMethod)
			{
				// Only the runtime type's name is written; any state held in the object is not
				// carried.
				writer.WriteUTF8String(element.GetType().Name, SecurityMethodTag);
			}
			else if (element is KeyInfo)
			{
				SerializeKeyInfo( (KeyInfo)element, writer );
			}
			else
            {
				throw new Exception("E2173-19: key-store message serializer does not support [" + element.GetType().FullName + "].");
            }
        }

        private void SerializeCollection(IEnumerable<object> collection, BERWriter writer)
        {
            writer.WriteStartElement(UniversalTags.SET_OF);

            foreach (object o in collection)
            {
                SerializeElement(o, writer);
            }

            writer.WriteEndElement();
        }

        private object DeserializeElement(Tag tag, BERReader reader)
        {
            object element;

            if (tag == UniversalTags.UTF8String)
            {
                element = reader.Node.GetUTF8String();
            }
            else if (tag == UniversalTags.INTEGER)
            {
				// Every INTEGER comes back as long, whatever integer type was written.
				element = reader.Node.GetInt64();
			}
			else if (tag == UniversalTags.OCTET_STRING)
            {
                element = reader.Node.Value;
            }
            else if (tag == UniversalTags.BOOLEAN)
            {
                element = reader.Node.GetBooleanValue();
            }
            else if (tag == KeyTag)
            {
                element = DeserializeKey(reader);
            }
            else if (tag == UniversalTags.NULL)
            {
                element = null;
            }
            else if (tag == UniversalTags.SET_OF)
            {
                element = DeserializeCollection(reader);
            }
			else if (tag == SecurityMethodTag)
			{
				element = DeserializeSecurityMethod( reader.Node.GetUTF8String() );
			}
			else if (tag == KeyInfoTag)
			{
				element = DeserializeKeyInfo( reader );
			}
			else
            {
                throw new ArgumentException("E2173-32: unexpected tag " + tag + ".");
            }

            return element;
        }

		private object DeserializeSecurityMethod(string typename)
		{
			object element;
			Type type = Common.PartialTypeResolver.Resolve(typename);

			// The name must resolve to a concrete SecurityMethod subtype. The instance is then
			// made with its parameterless constructor.
			if (type == null || type.IsAbstract || !typeof(SecurityMethod).IsAssignableFrom(type))
				throw new ArgumentException("E2173-32: unexpected security method [" + typename + "].");

			element = Activator.CreateInstance(type);
			return element;
		}

		private object DeserializeCollection(BERReader reader)
        {
            List<object> elements = new List<object>();
            Tag tag;

            while (!(tag = reader.Read()).IsEndTag)
            {
                elements.Add(DeserializeElement(tag, reader));
            }

            // Nested SET_OF nodes become nested lists, which ServiceMessage.Get turns into a typed
            // array when they are read as an array type.
            return elements;
        }

        private void SerializeKey(Key key, BERWriter writer)
        {
            // Bit 0 of the flags integer carries HasPrivate, so a key with a private part writes 1
            // and one without writes 0.
            long privateBit = 0;

            if (key.HasPrivate)
                privateBit |= 1;

            writer.WriteStartElement(KeyTag);
			writer.WriteOctetString(key.ID);
			writer.WriteNull();
            writer.WriteInt64(privateBit);
			writer.WriteOctetString(key.RawData);
			writer.WriteEndElement();
        }

        private Key DeserializeKey(BERReader reader)
        {
            var key = new Key();
			key.ID=reader.ReadOctetString();
			// The caller has already consumed the KeyTag start. This Read moves to the second
			// field, the NULL written by SerializeKey, and any other tag rejects the key.
			reader.Read();

			if( reader.Node.Tag != UniversalTags.NULL )
				throw new NotSupportedException("E2360-06: algorithm identifier [" + reader.Node.Tag + "] was not supported.");

            long fields = reader.ReadInt64();
			key.HasPrivate = (fields & 1) != 0;
            key.RawData=reader.ReadOctetString();
            reader.ReadEndElement();
            return key;
        }

        private void SerializeKeyInfo( KeyInfo element, BERWriter writer)
        {
            writer.WriteStartElement( KeyInfoTag );
            SerializeKey( element.Key, writer );
            // Each flag takes one bit: AllowExport 1, IsTrusted 2, IsPersisted 4, IsShared 8. An
            // exportable, persisted key gives 1 | 4 = 5.
            long bits = (element.AllowExport?1:0) | (element.IsTrusted?2:0) | (element.IsPersisted?4:0) | (element.IsShared?8:0);
            writer.WriteInt64(bits);
            // Null Labels are written as an empty string, which the reader turns into an empty
            // array rather than null.
            string labels = element.Labels==null? string.Empty : element.Labels.ToSeparatorList(";");
            writer.WriteUTF8String(labels);
            writer.WriteEndElement();
        }

        private KeyInfo DeserializeKeyInfo(BERReader reader)
        {
            var element = new KeyInfo();
			// Read(KeyTag) consumes the nested key's start tag, which DeserializeElement would
			// otherwise have read before calling DeserializeKey.
			reader.Read(KeyTag); element.Key=DeserializeKey(reader);
			long bits = reader.ReadInt64();
			string labels = reader.ReadUTF8String();
			reader.ReadEndElement();
			element.AllowExport=(bits&1)!=0;
			element.IsTrusted=(bits&2)!=0;
			element.IsPersisted=(bits&4)!=0;
			element.IsShared=(bits&8)!=0;
			// Labels are split on ';', so a label that itself contained ';' comes back as separate
			// labels.
			element.Labels=(labels.Length==0? new string[0]: labels.Split(';'));
            return element;
        }
    }
}
