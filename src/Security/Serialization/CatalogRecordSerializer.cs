/*
 * Converts a catalog key record to a BER element and back. Serialize writes the KeyID, then one
 * key (private before public), then only those optional fields that hold data. Deserialize reads
 * the KeyID and then dispatches on each following tag, so optional fields may arrive in any order.
 * Both sides rely on the shared static tags.
 */
using Security.Interfaces.Catalogs;
using Serialization.BER;
using System;
using System.Collections.Generic;
using Security.Interfaces;
using Common;

namespace Security.Serialization
{
	/// <summary>
	/// Serializer for a catalog key record.
	/// </summary>
	public class CatalogRecordSerializer
	{
		/// <summary>
		/// Tags for various key information.
		/// </summary>
		private static readonly Tag PrivateKeyTag = new Tag(TagClass.CONTEXT, false, 0);
		/// <summary>
		/// Constructed tags (second argument true) wrap child elements; PrivateKeyTag and
		/// PublicKeyTag are primitive, so their bytes are the node value itself.
		/// </summary>
		private static readonly Tag LabelsKeyTag = new Tag(TagClass.CONTEXT, true, 1);
		private static readonly Tag QualifiersKeyTag = new Tag(TagClass.CONTEXT, true, 2);
		private static readonly Tag PublicKeyTag = new Tag(TagClass.CONTEXT, false, 3);
		private static readonly Tag KeyKindTag = new Tag(TagClass.CONTEXT, true, 4);
		/// <summary>
		/// One element with this tag is written per attribute; attributes are not grouped under a
		/// wrapper the way labels and qualifiers are.
		/// </summary>
		private static readonly Tag AttributeTag = new Tag(TagClass.APPLICATION, true, 12);

		/// <summary>
		/// Serialize an in-memory key record to the writer.
		/// </summary>
		public void Serialize(CatalogKeyRecord record, BERWriter writer, Tag tag = null)
		{
			// A record needs at least one key; when both are set only the private key is written,
			// so a round trip returns no public key.
			if (record.PrivateKey == null && record.PublicKey == null)
				throw new ArgumentException("catalog key record missing key information.");
			tag = tag ?? UniversalTags.SEQUENCE;
			writer.WriteStartElement(tag);
			{
				// byte[] KeyID
				writer.WriteOctetString(record.KeyID);
				// byte[] PrivateKey/PublicKey
				if (record.PrivateKey != null)
					writer.WriteOctetString(record.PrivateKey, PrivateKeyTag);
				else
					writer.WriteOctetString(record.PublicKey, PublicKeyTag);
				// byte[] Labels[]
				if (record.Labels != null && record.Labels.Length > 0)
				{
					writer.WriteStartElement(LabelsKeyTag);
					foreach (var item in record.Labels)
						writer.WriteUTF8String(item);
					writer.WriteEndElement();
				}
				// byte[] Qualifiers[]
				if (record.Qualifiers != null && record.Qualifiers.Length > 0)
				{
					writer.WriteStartElement(QualifiersKeyTag);
					foreach (var item in record.Qualifiers)
						writer.WriteUTF8String(item);
					writer.WriteEndElement();
				}
				// CatalogAttribute Attributes[]
				if (record.Attributes != null && record.Attributes.Length > 0)
				{
					// Example: two attributes produce two sibling APPLICATION 12 elements, each
					// holding an INTEGER Kind followed by an OCTET STRING Value.
					foreach (var item in record.Attributes)
					{
						writer.WriteStartElement(AttributeTag);
						{
							writer.WriteInteger(item.Kind);
							writer.WriteOctetString(item.Value);
						}
						writer.WriteEndElement();
					}
				}
				// string KeyKind
				if (record.KeyKind != null)
				{
					writer.WriteStartElement(KeyKindTag);
					// Only the short type name of the KeyKind object is stored; Deserialize
					// resolves that name and creates a fresh instance, so the object's field
					// values are not carried.
					writer.WriteUTF8String(record.KeyKind.GetType().Name);
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads no opening tag itself: it starts at the KeyID octet string and consumes sibling
		/// elements until reader.Read() reports the end tag of the enclosing element.
		/// </summary>
		public CatalogKeyRecord Deserialize(BERReader reader)
		{
			CatalogKeyRecord record = new CatalogKeyRecord();
			List<string> labels = new List<string>();
			List<string> qualifiers = new List<string>();
			List<CatalogAttribute> attributes = new List<CatalogAttribute>();

			// byte[] KeyID
			record.KeyID = reader.ReadOctetString();
			while (!reader.Read().IsEndTag)
			{
				var tag = reader.Node.Tag;
				// Each tag is compared with the static instances; any tag not listed here makes
				// the whole read throw.
				if (tag == PrivateKeyTag)
					// byte[] PrivateKey
					record.PrivateKey = reader.Node.Value;
				else if (tag == PublicKeyTag)
					// byte[] PublicKey
					record.PublicKey = reader.Node.Value;
				else if (tag == LabelsKeyTag)
				{
					// byte[] Labels[]
					while (!reader.Read().IsEndTag)
					{
						var subtag = reader.Node.Tag;
						if (subtag != UniversalTags.UTF8String)
							throw new Exception("expected UTF8String for label.");

						labels.Add(reader.Node.GetUTF8String());
					}
				}
				else if (tag == QualifiersKeyTag)
				{
					// byte[] Qualifiers[]
					while (!reader.Read().IsEndTag)
					{
						var subtag = reader.Node.Tag;
						if (subtag != UniversalTags.UTF8String)
							throw new Exception("expected UTF8String for qualfier.");

						qualifiers.Add(reader.Node.GetUTF8String());
					}
				}
				else if (tag == AttributeTag)
				{
					var attr = new CatalogAttribute();
					// CatalogAttribute Attributes[]
					attr.Kind = reader.ReadInt32();
					attr.Value = reader.ReadOctetString();
					// Consumes the attribute's closing tag so the outer loop resumes at the next
					// sibling.
					reader.ReadEndElement();
					attributes.Add(attr);
				}
				else if (tag == KeyKindTag)
				{
					// string KeyKind
					var typename = reader.ReadUTF8String();
					reader.ReadEndElement();
					var type = PartialTypeResolver.Resolve(typename);
					// Activator.CreateInstance(Type) requires a public parameterless constructor
					// on the resolved type.
					record.KeyKind = Activator.CreateInstance(type);
				}
				else
					throw new Exception("unhandled tag " + tag + " in catalog.");
			}

			// Absent lists become empty arrays rather than null, and Serialize skips empty arrays
			// on the next write.
			record.Labels = labels.ToArray();
			record.Qualifiers = qualifiers.ToArray();
			record.Attributes = attributes.ToArray();

			return record;
		}
	}
}
