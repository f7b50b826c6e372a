/*
 * Parses HTML with HtmlAgilityPack and does one of three things with it. It can re-emit the page
 * as indented UTF-8 XML. It can write a diagnostic page of text blocks, attribute names and head
 * metadata. Or it can find, and optionally rewrite, the targets of anchor and image links. Convert
 * first walks the tree with Recurse, which fills _attributenames and Properties. It then writes
 * those collections and finally a full XML copy from EmitContent. Nothing in this class clears the
 * two collections, so a reused instance carries results over from earlier calls. TranslateLinks
 * saves the edited DOM to output, while EnumerateLinks only returns the links it found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Web;
using System.Collections.Specialized;
using HtmlAgilityPack;
using Common;

using static Common.Log;

namespace Presentation.PHTML
{
    /// <summary>
    /// One link found by ExtractHtmlElementLinks. It holds the upper-cased tag name ("A" or "IMG")
    /// and the parsed Uri. TranslatedURI is set only when a translate callback supplied a different
    /// value.
    /// </summary>
    public class LinkInfo
    {
        public string HtmlTag { get; }
        /// <summary>
        /// The Uri is created with UriKind.RelativeOrAbsolute, so a value like "img/a.png" gives a
        /// relative Uri and IsRelative is true.
        /// </summary>
        public bool IsRelative => !URI.IsAbsoluteUri;
        public Uri URI { get; }
        public string TranslatedURI { get; internal set; }
        /// <summary>
        /// True only if the callback returned non-null text that differs from the attribute's
        /// original value.
        /// </summary>
        public bool WasModified => null != TranslatedURI;
        internal LinkInfo(string tag, Uri uri)
        {
            HtmlTag = tag;
            URI = uri;
        }
    }

    public class PhtmlConverter
    {
        /// <summary>
        /// Attribute names seen by ProcessAttributes during Convert. The HashSet keeps each name
        /// once, so a name used on a hundred elements is listed a single time.
        /// </summary>
        private readonly HashSet<string> _attributenames;
        public IEnumerable<string> AttributeNames => _attributenames;

        public Uri BaseURI { get; set; }
        /// <summary>
        /// Filled by Collect from Convert and from head meta tags. Collect assigns rather than
        /// adds, so for a repeated name the last value written wins.
        /// </summary>
        public NameValueCollection Properties { get; }

        public PhtmlConverter()
        {
            _attributenames = new HashSet<string>();
            this.Properties = new NameValueCollection();
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Logs only when condition is true. The header pads the instance name, from ToString, to
        /// 30 columns.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Writes the whole document as XML wrapped in a div with class PHTML. Load's second
        /// argument lets the parser detect the encoding from a byte order mark.
        /// XmlWriterSettings.CloseOutput defaults to false, so output stays open after the writer
        /// is disposed and flushed.
        /// </summary>
        public void ConvertToPHTML(System.IO.Stream input, System.IO.Stream output)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();

            doc.Load(input, true);

            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8 }))
            {
                writer.WriteStartElement("div");
                writer.WriteAttributeString("class", "PHTML");

                EmitContent(writer, doc.DocumentNode);

                writer.WriteEndElement(); // div
            }
        }

        /// <summary>
        /// Writes four divs in a fixed order: CONVERTED, ATTRIBUTES, RESULT, CONTENT. The order
        /// matters because Recurse is what fills the data the ATTRIBUTES and RESULT sections print.
        /// </summary>
        public void Convert(System.IO.Stream input, int rendering, System.IO.Stream output)
        {
            // Recorded before parsing so the host appears in the RESULT table. For a BaseURI whose
            // host is "example.org", Properties["domain"] becomes "example.org".
            if (null != BaseURI)
                Collect("domain", this.BaseURI.Host);
            var doc = new HtmlAgilityPack.HtmlDocument();

            doc.Load(input, true);

            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings() { Indent = true, Encoding = System.Text.Encoding.UTF8 }))
            {
                writer.WriteStartElement("html");
                writer.WriteStartElement("body");

                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "CONVERTED");
                // Must run before the next two sections are written. ProcessAttributes and
                // ProcessHeadElement fill _attributenames and Properties only during this walk.
                Recurse(writer, doc.DocumentNode);
                writer.WriteEndElement(); // div

                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "ATTRIBUTES");
                writer.WriteString(this.AttributeNames.ToSeparatorList<string>(null));
                writer.WriteEndElement(); // div

                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "RESULT");
                EmitResult(writer);
                writer.WriteEndElement(); // div

                writer.WriteStartElement("div");
                writer.WriteAttributeString("id", "CONTENT");
                EmitContent(writer, doc.DocumentNode);
                writer.WriteEndElement(); // div

                writer.WriteEndElement(); // body
                writer.WriteEndElement(); // html
            }
            // Rewinds output so the caller can read the result from the start. Setting Position
            // requires a seekable stream, such as the MemoryStream SiteScanner passes in; other
            // streams throw NotSupportedException.
            output.Position = 0;
        }

        /// <summary>
        /// ToList forces the lazy ExtractHtmlElementLinks iterators to run before doc.Save. Those
        /// iterators are where attribute values get rewritten, so saving first would write the
        /// unchanged document. A malformed link throws during ToList, and then nothing is written
        /// to output.
        /// </summary>
        public List<LinkInfo> TranslateLinks(Stream input, Func<LinkInfo, string> translate, Stream output)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();

            doc.Load(input, true);

            var result = doc.DocumentNode.DescendantsAndSelf().SelectMany(e => ExtractHtmlElementLinks(e, translate)).ToList();
            doc.Save(output);
            return result;
        }

        /// <summary>
        /// When translate is given, attribute values are still changed in the DOM and TranslatedURI
        /// is set. The DOM itself is thrown away, because nothing is saved.
        /// </summary>
        public IEnumerable<LinkInfo> EnumerateLinks(Stream input, Func<LinkInfo, string> translate = null)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();

            doc.Load(input, true);

            var result = doc.DocumentNode.DescendantsAndSelf().SelectMany(e => ExtractHtmlElementLinks(e, translate)).ToList();

            return result;
        }

        /// <summary>
        /// Only A with href and IMG with src produce a link; every other node yields nothing. This
        /// is an iterator, so the ArgumentException for a value Uri.TryCreate rejects is thrown
        /// while the caller enumerates, not when the method is called.
        /// </summary>
        private IEnumerable<LinkInfo> ExtractHtmlElementLinks(HtmlNode node, Func<LinkInfo, string> translate = null)
        {
            string element = node.Name.ToUpper();
            string attribute = null;
            switch(element)
            {
                case "A": attribute = "href"; break;
                case "IMG": attribute = "src"; break;
            }
            if (null != attribute)
            {
                var e = node.Attributes[attribute];
                if (null != e)
                {
                    var uri = e.Value;
                    if (false == System.Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out Uri u))
                        throw new ArgumentException("E4627-11: URI malformed (" + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ").");
                    var tag = new LinkInfo(element, u);
                    if (null != translate)
                    {
                        string url = translate(tag);
                        // If the callback returns null or the same text, the attribute is left as
                        // it was and WasModified stays false.
                        if (null != url && url != uri)
                        {
                            tag.TranslatedURI = url;
                            e.Value = url;
                        }
                    }
                    yield return tag;

                }
            }
        }

        /// <summary>
        /// Document nodes pass through to their children. Elements are copied with their name and
        /// attributes. Text is de-entitized, then escaped again by WriteString, so "&amp;lt;" comes
        /// back out as "&amp;lt;" while "&amp;nbsp;" becomes a literal non-breaking space. Any
        /// other node type, such as a comment, produces no output.
        /// </summary>
        void EmitContent(XmlWriter writer, HtmlNode node)
        {
            if (node.NodeType == HtmlNodeType.Document)
            {
                EmitContentNodes(writer, node.ChildNodes);
            }
            else
            if (node.NodeType == HtmlNodeType.Element)
            {
                writer.WriteStartElement(node.Name);
                EmitContentAttributes(writer, node);
                EmitContentNodes(writer, node.ChildNodes);
                writer.WriteEndElement();
            }
            else 
            if (node.NodeType == HtmlNodeType.Text)
            {
                writer.WriteString(HtmlEntity.DeEntitize(node.InnerText));
            }
        }

        void EmitContentAttributes(XmlWriter writer, HtmlNode node)
        {
            var written = new HashSet<string>();
            foreach(var attribute in node.Attributes)
            {
                // An "xmlns" attribute and names containing a colon are left out, because
                // XmlWriter handles namespace declarations and prefixes itself rather than as
                // plain local names. Only the first of any repeated attribute name is kept,
                // because XmlWriter rejects a duplicate attribute on one element.
                if (attribute.Name == "xmlns" || attribute.Name.Contains(":") || !written.Add(attribute.Name))
                    continue;
                writer.WriteAttributeString(attribute.Name, attribute.Value);
            }
        }

        /// <summary>
        /// Treats any href or src as a reference, whatever the element.
        /// </summary>
        bool IsAttributeReference(string element, string attribute)
        {
            return "href" == attribute || "src" == attribute;
        }

        void EmitContentNodes(XmlWriter writer, HtmlNodeCollection childNodes)
        {
            foreach (var child in childNodes)
            {
                EmitContent(writer, child);
            }
        }

        /// <summary>
        /// One table row per Properties key, holding the name and its value. Because Collect
        /// assigns rather than adds, each key holds a single value, not a comma-joined list.
        /// </summary>
        void EmitResult(XmlWriter writer)
        {
            writer.WriteStartElement("table");
            writer.WriteAttributeString("style", "border: 1px solid gray; border-collapse: collapse");
            foreach (var name in this.Properties.Keys)
            {
                writer.WriteStartElement("tr");
                writer.WriteElementString("td", ((string)name));
                writer.WriteElementString("td", this.Properties[(string)name]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Walks the tree for the CONVERTED section. Text is printed only if it is longer than 20
        /// characters after de-entitizing, and it is cut to 100 characters plus " ...". A
        /// 150-character text prints as 104 characters, a 21-character text prints whole, and a
        /// 20-character text is dropped. The node's XPath goes into data-path.
        /// </summary>
        void Recurse(XmlWriter writer, HtmlAgilityPack.HtmlNode argument)
        {
            switch (argument.NodeType)
            {
                case HtmlAgilityPack.HtmlNodeType.Document: RecurseChildren(writer, argument); break;
                case HtmlAgilityPack.HtmlNodeType.Element: RecurseElement(writer, argument); break;
                case HtmlAgilityPack.HtmlNodeType.Text: 
                    string s = HtmlEntity.DeEntitize(argument.InnerText);
                    if(null != s)
                    {
                        // only print decent texts
                        if(20 < s.Length)
                        {
                            if(100 < s.Length) s = s.Substring(0, 100) + " ...";
                            writer.WriteStartElement("div");
                            writer.WriteAttributeString("class", "TEXTBLOCK");
                            writer.WriteAttributeString("data-path", argument.XPath);
                            writer.WriteString(s);
                            writer.WriteEndElement();
                        }
                    }
                    break;
                case HtmlAgilityPack.HtmlNodeType.Comment: break;
                // Other node types produce no output and are only logged.
                default: Trace(true, "##### node-type " + argument.NodeType.ToString() + " not used " + argument.Name); break;
            }
        }

        /// <summary>
        /// Microdata markers that ProcessAttributes finds on a single element.
        /// </summary>
        class MetaData
        {
            public bool ItemScope;
            public string ItemType;
        }
        /// <summary>
        /// Adds every attribute name of the element to _attributenames, and notes whether itemscope
        /// is present and what itemtype's value is.
        /// </summary>
        private MetaData ProcessAttributes(XmlWriter writer, HtmlAgilityPack.HtmlNode argument)
        {
            var m = new MetaData();
            foreach (var e in argument.Attributes)
            {
                if (null != e.Name)
                {
                    _attributenames.Add(e.Name);
                    if (e.Name == "itemscope")
                        m.ItemScope = true;
                    else
                    if (e.Name == "itemtype")
                        m.ItemType = e.Value;
                }
            }

            return m;
        }

        /// <summary>
        /// Attributes are recorded for every element, including skipped ones. The subtrees of
        /// script, noscript, img, input, svg, nav, form and button are not walked, so no text
        /// inside them reaches CONVERTED. head is handed to ProcessHeadElement, so the head's title
        /// text is not printed as a text block.
        /// </summary>
        void RecurseElement(XmlWriter writer, HtmlNode argument)
        {
            var info = ProcessAttributes(writer, argument);
            switch (argument.Name)
            {
                case "script":
                case "noscript":
                case "img":
                case "input":
                case "svg":
                case "nav":
                case "form":
                case "button":
                    break;
                case "a": foreach (var child in argument.ChildNodes) { Recurse(writer, child); } break;
                case "head": ProcessHeadElement(writer, argument); break;
                default: foreach (var child in argument.ChildNodes) { Recurse(writer, child); } break;
            }
        }

        /// <summary>
        /// Looks only at direct meta children of head. It echoes each tag's raw markup in a gray
        /// pre, then takes its property or name and its content. If a tag has both property and
        /// name, whichever comes later wins. Only title, description, og:type and og:url are
        /// collected; for example, property "og:url" with some content sets Properties["og:url"].
        /// </summary>
        void ProcessHeadElement(XmlWriter writer, HtmlNode argument)
        {
            foreach (var child in argument.ChildNodes)
            {
                if (child.Name == "meta")
                {
                    writer.WriteStartElement("pre");
                    writer.WriteAttributeString("style", "color: gray");
                    writer.WriteString(child.OuterHtml);
                    writer.WriteEndElement();

                    string content = null;
                    string name = null;
                    foreach (var attribute in child.Attributes)
                    {
                        switch (attribute.Name)
                        {
                            case "property":
                            case "name": name = attribute.Value; break;
                            case "content": content = attribute.Value; break;
                        }
                    }
                    if (null != name && null != content)
                    {
                        switch (name)
                        {
                            case "title": Collect("title", content); break;
                            case "description": Collect("description", content); break;
                            case "og:type":
                            case "og:url":
                                Collect(name, content); break;
                        }
                    }
                }
            }
        }

        void RecurseChildren(XmlWriter writer, HtmlAgilityPack.HtmlNode argument)
        {
            foreach (var child in argument.ChildNodes)
            {
                Recurse(writer, child);
            }
        }
        /// <summary>
        /// Overwrites any earlier value for the same name.
        /// </summary>
        void Collect(string propname, string value)
        {
            Properties[propname] = value;
        }
    }
}
