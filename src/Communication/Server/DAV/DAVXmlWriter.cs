using System;
using System.Xml;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Writes DAV XML: names without a namespace go into "DAV:" (prefix "D"). Disposing ends the
    /// open elements and flushes the underlying writer.
    /// </summary>
    public class DAVXmlWriter : IDisposable
    {
        public const string DAVNamespace = "DAV:";

        private readonly XmlWriter _writer;

        public DAVXmlWriter(XmlWriter writer)
        {
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public void WriteStartElement(string name) => _writer.WriteStartElement("D", name, DAVNamespace);

        public void WriteStartElement(string name, string namespaceuri)
        {
            if (namespaceuri == DAVNamespace) _writer.WriteStartElement("D", name, DAVNamespace);
            else _writer.WriteStartElement(name, namespaceuri);
        }

        public void WriteElementString(string name, string value) => _writer.WriteElementString("D", name, DAVNamespace, value);

        public void WriteEndElement() => _writer.WriteEndElement();

        public void WriteString(string text) => _writer.WriteString(text);

        public void WriteNode(XmlReader reader, bool defattr) => _writer.WriteNode(reader, defattr);

        public void Dispose()
        {
            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Dispose();
        }
    }
}
