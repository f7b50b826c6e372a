/*
 * Wraps an HTML fragment in a div, runs it through PhtmlConverter and loads the result as an XML
 * document that keeps whitespace; the private constructor leaves LoadHtmlFragment as the only way
 * to get one. TranslateURIs then passes each a href and img src through a callback, writes the
 * returned value back and logs every change.
 */
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Xml;

namespace Applications.Chat.Converters
{
	public class ChatBodyXmlDocument : XmlDocument
	{
		private ChatBodyXmlDocument()
		{
		}

		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		public static ChatBodyXmlDocument LoadHtmlFragment(string htmlfragment)
		{
			// The div gives fragments with several top-level nodes a single root.
			string html = "<div>" + htmlfragment + "</div>";

			using (MemoryStream mso = new MemoryStream())
			using (MemoryStream msi = new MemoryStream(html.ToUTF8()))
			{
				Presentation.PHTML.PhtmlConverter conv = new Presentation.PHTML.PhtmlConverter();

				conv.ConvertToPHTML(msi, mso);
				// Rewind so Load reads the converted output from its start.
				mso.Position = 0;

				var doc = new ChatBodyXmlDocument();
				doc.PreserveWhitespace = true;
				doc.Load(mso);
				return doc;
			}
		}

		public void TranslateURIs(Func<string,string> callback)
		{
			foreach (XmlElement e in this.DocumentElement.SelectNodes("//a|//img"))
			{
				string attr;

				switch (e.LocalName)
				{
					case "a":
						attr = "href";
						break;

					case "img":
						attr = "src";
						break;

					default:
						attr = null;
						break;
				}

				if (attr != null)
				{
					string href = e.GetAttribute(attr);
					string tx = callback(href);

					Trace(true, "M4389-07: CHAT translate URI " + href + " -> " + tx);
					e.SetAttribute(attr, tx);
				}
			}
		}
	}
}
