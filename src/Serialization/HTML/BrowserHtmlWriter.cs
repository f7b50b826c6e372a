/*
 * Writes HTML elements as indented XML to an output stream through the HtmlWriterBase emit hooks.
 * _depth counts open elements so that EmitEndElement can report when the outermost element has
 * been closed.
 */
using System.Xml;
using System.IO;

using Common.Html;

namespace Serialization.HTML
{
    internal class BrowserHtmlWriter: HtmlWriterBase, IBrowserHtmlWriter
    {
        readonly XmlWriter _writer;
        int _depth;

        public BrowserHtmlWriter(Stream output)
        {
            _writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true });
            _depth = 0;
        }

        protected override void EmitBeginElement(HtmlElement element)
        {
            _writer.WriteStartElement(element.TagName);
            foreach (var kvp in element.Attributes)
            {
                // A null attribute value is written as an empty string.
                _writer.WriteAttributeString(kvp.Key, kvp.Value ?? string.Empty);
            }
            _depth++;
        }

        protected override bool EmitEndElement(HtmlElement element)
        {
            _writer.WriteEndElement();
            // Returns true once the element that opened at depth zero is closed.
            return 0 == --_depth;
        }

        protected override void EmitFlush()
        {
            _writer.Flush();
        }

        protected override void EmitText(string text)
        {
            _writer.WriteString(text);
        }

        protected override void EmitRaw(string text)
        {
            _writer.WriteRaw(text);
        }
    }
}
