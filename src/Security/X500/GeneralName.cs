/*
 * Holds one X.500 general name as a context-specific tag and a value, either parsed from a BER
 * node or built from a URI or a kind and text. ToNode writes it back, choosing the encoding by the
 * value's type.
 */
using System;
using Serialization.BER;
using Common;

namespace Security.X500
{
	public class GeneralName
	{
		private Tag _tag;
		/// <summary>
		/// Holds a string for tags 1, 2 and 6 or for built names, a DistinguishedName for tag 4, or
		/// the node itself for tag 3.
		/// </summary>
		private object _value;
		public GeneralName(BERNode node)
		{
			FromNode(node);
		}
		public GeneralName(Uri uri)
		{
			// Tag number 6 matches the URI case in FromNode.
			_tag = new X690Tag(TagClass.CONTEXT, false, 6);
			_value = uri.ToString();
		}
		public GeneralName(GeneralNameKind kind, string text)
		{
			_tag = new X690Tag(TagClass.CONTEXT, false, (int)kind);
			_value = text;
		}
		public override string ToString()
		{
			return _value.ToString();
		}
		public void FromNode(BERNode node)
		{
			if (node.Tag.Class != TagClass.CONTEXT)
				throw new Exception("E2109-01: expected context specific tag.");
			_tag = node.Tag;
			switch (node.Tag.Number)
			{
				case 1: //RFC822Name = 1,
				case 2: //DNSName = 2,
				case 6: //URI = 6,
					_value = node.GetUTF8String();
					break;
				case 3: //X400Address = 3, an ORAddress structure, kept as read
					_value = node;
					break;
				case 4: //DirectoryName = 4,
					// The name sits inside the tag, so its first child node is decoded.
					_value = new DistinguishedName(node.Nodes[0]);
					break;
				default:
					throw new NotImplementedException(string.Format("general name tag {0} is not supported.", node.Tag.Number));
			}
		}
		public BERNode ToNode()
		{
			if (_value is string)
				return new BERNode(_tag, StringExtensions.ToUTF8(_value as string));
			if (_value is DistinguishedName)
				return BERNode.CreateContextSpecific(4, (_value as DistinguishedName).ToNode());
			if (_value is BERNode)
				return _value as BERNode;
			throw new ArgumentException("E2109-02: cannot convert [" + _value + "].");
		}
	}
}
