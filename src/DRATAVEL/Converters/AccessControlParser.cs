/*
 * Collects XML access-control sources and, on the first read of Records, turns them into a flat
 * array of AccessControlRecord values. Sources are queued with WithSource. Byte arrays are loaded
 * into XmlDocument objects, and each child element of a document becomes one record per privilege
 * or permission it names. Any failure during this pass is wrapped in a single ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using Common;
using Common.Xml;

using DRATAVEL.Exceptions;
using DRATAVEL.Data;


namespace DRATAVEL.Converters
{
	class AccessControlParser
	{
		/// <summary>
		/// ValidateRecords builds this once. Lazy caches both the array and any exception, so
		/// sources added after the first Records read are never parsed, and a failed parse rethrows
		/// on every later read.
		/// </summary>
		private readonly Lazy<AccessControlRecord[]> _records;
		private readonly List<object> _sources;

		public AccessControlRecord[] Records => _records.Value;

		public AccessControlParser()
		{
			_sources = new List<object>();
			_records = new Lazy<AccessControlRecord[]>(() => ValidateRecords().ToArray());
		}

		public AccessControlParser WithSource(object source)
		{
			this._sources.Add(source);
			return this;
		}

		private IEnumerable<AccessControlRecord> ValidateRecords()
		{
			List<AccessControlRecord> list = new List<AccessControlRecord>();

			try
			{
				foreach (object source in this._sources)
				{
					object finalSource = source;
					// A byte array becomes an XmlDocument after one pass. Any other type, or null,
					// falls through to the NotSupportedException.
					while (finalSource is byte[] octets)
					{
						finalSource = LoadXmlContent(octets);
					}

					if (finalSource is XmlDocument dom)
					{
						// AddRange enumerates the lazy iterator here, inside the try, so errors
						// raised while reading elements are wrapped as well.
						list.AddRange(LoadXmlDocument(dom));
					}
					else
					{
						throw new NotSupportedException("E4937-08: access control source [" + source?.ToString() + "] was not supported.");
					}
				}
			}
			catch (Exception e)
			{
				throw new ArgumentException("E4937-12: CUBE permission access-control parsing error.", e);
			}
			return list;
		}

		private XmlDocument LoadXmlContent(byte[] content)
		{
			XmlDocument dom;
			try
			{
				using (MemoryStream stream = new MemoryStream(content))
				{
					dom = new XmlDocument();
					// No resolver is set, so external entities or DTDs referenced by the content
					// are not fetched.
					dom.XmlResolver = null;
					dom.PreserveWhitespace = true;
					dom.Load(stream);
				}
			}
			catch (Exception e)
			{
				throw new CubeServerException("E4938-05: CUBE access-control parsing error: " + e.Message, e);
			}
			return dom;
		}

		private IEnumerable<AccessControlRecord> LoadXmlDocument(XmlDocument dom)
		{
			// Only element children are read; the whitespace text nodes kept by PreserveWhitespace
			// are skipped.
			foreach (XmlElement node in dom.DocumentElement.ChildNodes.OfType<XmlElement>())
			{
				string username = node.ReadAttributeString("name");
				// Privileges may come from the access attribute, the element text, or both. For
				// example, access="Read" with text "Write" gives "Read Write" and two records. A
				// missing attribute adds an empty string.
				string pvslist = node.GetAttribute("access") + " " + node.InnerText;
				long quota = node.ReadAttributeLong("quota", true, 0);

				AccessPrivilege[] privileges = ParseEnumValueList<AccessPrivilege>(pvslist);
				// Both lists are parsed before the element name is checked, so a bad enum value
				// fails before an unknown element name would.
				PermissionLevel[] permissions = ParseEnumValueList<PermissionLevel>(node.GetAttribute("permissions"));

				bool isrevoke, hasrecords;
				// Element names are matched case-insensitively, so Grant and GRANT act like grant.
				switch (node.LocalName.ToLower())
				{
					case "grant":
						isrevoke = false;
						hasrecords = true;
						break;
					case "revoke":
						isrevoke = true;
						hasrecords = true;
						break;
					case "inquire":
						hasrecords = false;
						isrevoke = false;
						yield return new AccessControlRecord() { IsQuery = true, UserName = username };
						break;
					default:
						throw new ArgumentException("E4937-10: access-control element " + node.LocalName.Quote() + " was not supported.");
				}

				if (hasrecords)
				{
					foreach (AccessPrivilege privilege in privileges)
					{
						yield return new AccessControlRecord() { IsRevoke = isrevoke, UserName = username, InitialQuota = quota, Privilege = privilege };
					}
				}
				// This loop sits outside the hasrecords check, so permission records are also
				// produced for inquire elements, with IsRevoke false.
				foreach (PermissionLevel level in permissions)
				{
					yield return new AccessControlRecord() { IsRevoke = isrevoke, UserName = username, InitialQuota = quota, Permission = level };
				}
			}
		}

		private T[] ParseEnumValueList<T>(string argument)
		{
			// Splits the text on non-word characters and parses each token case-insensitively, so
			// "read, Write" gives [Read, Write]. Null or empty input gives an empty array, and an
			// unknown name makes Enum.Parse throw.
			return Regex.Matches(argument ?? "", @"\w+").Cast<Match>().Select(m => (T)Enum.Parse(typeof(T), m.Value, true)).ToArray();
		}
	}
}
