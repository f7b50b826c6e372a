using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Security.X500
{
	/// <summary>
	/// Represents an X.500 distinguished name (DN), which can consist of one or more subparts.
	/// The class includes functionality to manipulate the subparts of the DN.
	/// </summary>
	public class DistinguishedName
	{
		/// <summary>
		/// Get the <see cref="RelativeDistinguishedName"/>s that together comprise the then represented <see cref="DistinguishedName"/>.
		/// </summary>
		public System.Collections.Generic.IEnumerable<RelativeDistinguishedName> RelativeNames
		{
			get { return _rdn; }
		}
		/// <summary>
		/// Collection that contains the <see cref="RelativeDistinguishedName"/>s that together comprise the <see cref="DistinguishedName"/>.
		/// </summary>
		readonly System.Collections.Generic.List<RelativeDistinguishedName> _rdn = new System.Collections.Generic.List<RelativeDistinguishedName>();
		/// <summary>
		/// Initializes a <see cref="DistinguishedName"/> structure with the <see cref="RelativeDistinguishedName"/>s found in a BER node.
		/// </summary>
		/// <param name="node">BER node containing the <see cref="RelativeDistinguishedName"/>s of the <see cref="DistinguishedName"/> that gets constructed.</param>
		public DistinguishedName(global::Serialization.BER.BERNode node)
		{
			// The node must be a SEQUENCE of SETs. Each set becomes one RDN, and multi-valued RDNs
			// are kept.
			foreach (var rdn in node.Nodes)
			{
				var o = new RelativeDistinguishedName();
				_rdn.Add(o);
				foreach (var attr in rdn.Nodes)
				{
					o.Add(new AttributeTypeAndValue(attr));
				}
			}
		}
		/// <summary>
		/// Initializes a <see cref="DistinguishedName"/> structure from its BER encoding.
		/// </summary>
		/// <param name="dn">BER encoded <see cref="DistinguishedName"/>.</param>
		public DistinguishedName(byte[] dn) : this(global::Serialization.BER.BERNode.Parse(dn)) { }
		/// <summary>
		/// Initializes a <see cref="DistinguishedName"/> structure by extracting the <see cref="RelativeDistinguishedName"/>s from a character string.
		/// </summary>
		/// <param name="text">Character string containing the <see cref="DistinguishedName"/> to parse.</param>
		public DistinguishedName(string text)
		{
			// The text form is "name=value" pairs separated by ';', with one attribute per RDN.
			// Empty entries are dropped, so "CN=a;;O=b" yields two RDNs and empty text yields
			// none.
			var subparts = text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var subpart in subparts)
			{
				// break apart a name=value fragment
				var fragment = subpart.Split(new char[] { '=' });
				// Only the text between the first and second '=' becomes the value, so "CN=a=b"
				// gives "a".
				if (fragment.Length < 2) { throw new Exception(string.Format("distinguished name '{0}' is malformed.", text)); }
				// look up the OID for the name:
				var name = fragment[0].Trim();
				// The name is trimmed but the value is not, so "CN= a" keeps the value " a". Names
				// unknown to AttributeNameRFC2253 throw.
				var oid = AttributeNameRFC2253.GetOID(name);
				if (null == oid)
					throw new Exception(string.Format("distinguished name tag '{0}' is unknown.", name));
				// create a new RDN
				RelativeDistinguishedName rdn = new RelativeDistinguishedName();
				rdn.Add(new AttributeTypeAndValue(oid, fragment[1]));
				_rdn.Add(rdn);
			}
		}
		/// <summary>
		/// Initializes a <see cref="DistinguishedName"/> structure by extracting the <see cref="RelativeDistinguishedName"/>s from a character string.
		/// </summary>
		/// <param name="text">Character string containing the <see cref="DistinguishedName"/> to parse.</param>
		/// <returns></returns>
		public static DistinguishedName Parse(string text)
		{
			return new DistinguishedName(text);
		}
		/// <summary>
		/// Return the first occurence of a value by its attribute name.
		/// </summary>
		/// <param name="name">Attribute name of the value to look for.</param>
		/// <returns>Value of the attribute if an appropriate pair is present, and null otherwise.</returns>
		public string GetFirstOccurenceOf(string name)
		{
			foreach (var rdn in _rdn)
			{
				foreach (var atv in rdn)
				{
					// Names are compared with ordinal, case-sensitive string equality.
					if (atv.Name == name) { return atv.Value; }
				}
			}

			return null;
		}
		/// <summary>
		/// Returns a BER node object representing the then represented <see cref="DistinguishedName"/>.
		/// </summary>
		public global::Serialization.BER.BERNode ToNode()
		{
			var node = new global::Serialization.BER.BERNode(global::Serialization.BER.UniversalTags.SEQUENCE);
			foreach (var rdn in _rdn)
			{
				// Every RDN is written as a SET, even when it holds a single attribute.
				var set = new global::Serialization.BER.BERNode(global::Serialization.BER.UniversalTags.SET_OF);
				node.Nodes.Add(set);
				foreach (var item in rdn)
				{
					set.Nodes.Add(item.ToNode());
				}
			}
			return node;
		}
		/// <summary>
		/// Returns a char string representation of the then represented <see cref="DistinguishedName"/>.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			StringBuilder s = new StringBuilder();
			foreach (var rdn in _rdn)
			{
				foreach (var atv in rdn)
				{
					// Multi-valued RDNs are flattened into the ';' list, so parsing the result
					// gives one RDN per attribute.
					if (s.Length > 0) s.Append(";");
					s.AppendFormat("{0}={1}", AttributeNameRFC2253.GetName(atv.Type), atv.Value);
				}
			}
			return s.ToString();
		}
		/// <summary>
		/// Returns a distiguished name from the specified email
		/// </summary>
		/// <returns></returns>
		public static DistinguishedName FromEmail(string email)
		{
			// The email is not escaped, so a ';' or '=' inside it changes how the text is split.
			return new DistinguishedName("E=" + email);
		}
	}
	/// <summary>
	/// Relative DN container for ASN1 conversion.
	/// </summary>
	public class RelativeDistinguishedName : List<AttributeTypeAndValue>
	{
	}
}
