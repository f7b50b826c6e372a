/*
 * Serializes access-control results into an indented XML byte array: an AccessControl root element
 * holds one result element per input item, in input order, and no XML declaration is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common;
using Common.Xml;
using System.Xml;
using DRATAVEL.Data;

namespace DRATAVEL.Converters
{
	class AccessControlFormatter
    {
		public static byte[] Encode(IEnumerable<AccessControlResult> result)
        {
			XmlDocument dom = new XmlDocument();
			dom.PreserveWhitespace = true;

			XmlElement root = dom.CreateElement("AccessControl");
			dom.AppendChild(root);

			XmlElement child;
			foreach(var x in result)
            {
				child = dom.CreateElement("result");
				if (x.UserName != null) child.SetAttribute("name", x.UserName);
				// The permission attribute is left out when the value equals
				// default(PermissionLevel), so a zero-valued level is never written.
				if (x.Permission != default(PermissionLevel)) child.SetAttribute("permission", x.Permission.ToString());
				root.AppendChild(child);
            }

			byte[] output;
			using (var xs = new MemoryStream())
            {
				// The writer is disposed before ToArray is called, which flushes it; reading the
				// stream while the writer is still open could return truncated XML.
				using (var xw = XmlWriter.Create(xs, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
					dom.WriteTo(xw);
				output = xs.ToArray();
            }
			return output;
        }
    }
}
