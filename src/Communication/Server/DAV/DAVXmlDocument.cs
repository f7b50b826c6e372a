/*
 * XmlDocument whose namespace manager, built lazily, binds the prefix "D" to "DAV:" for XPath
 * queries such as "D:prop". It also provides helpers that build DAV-namespaced elements.
 */
namespace Communication.Server.DAV
{
    using System;
    using System.Xml;

    public class DAVXmlDocument : XmlDocument
    {
        private readonly Lazy<XmlNamespaceManager> _nm;

        public XmlNamespaceManager NM => _nm.Value;

        public DAVXmlDocument()
        {
            _nm = new Lazy<XmlNamespaceManager>(ValidateNamespaceManager);
        }

        public string ToDebugString()
        {
            var builder = new System.Text.StringBuilder();

            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings()
            {
                Indent = true,
                OmitXmlDeclaration = true
            }))
            {
                WriteTo(writer);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs once, on the first read of NM, and uses the document's NameTable.
        /// </summary>
        private XmlNamespaceManager ValidateNamespaceManager()
        {
            var seed = new XmlNamespaceManager(NameTable);
            seed.AddNamespace("D", "DAV:");

            return seed;
        }

        /// <summary>
        /// Appends the root to the document itself. XmlDocument allows only one document element,
        /// so a second call throws.
        /// </summary>
        public XmlElement Initialize(string roottag)
        {
            var root = CreateElement("D", roottag, "DAV:");
            AppendChild(root);

            return root;
        }

        /// <summary>
        /// Creates the element in the parent's OwnerDocument and attaches it before setting text or
        /// calling populate, so populate sees an element that is already attached.
        /// </summary>
        public XmlElement CreateDAVElement(XmlElement parent, string name, string innertext = null, Action<XmlElement> populate = null)
        {
            var element = parent.OwnerDocument.CreateElement("D", name, "DAV:");
            parent.AppendChild(element);
            if (innertext != null)
            {
                element.InnerText = innertext;
            }

            if (populate != null)
            {
                populate(element);
            }

            return element;
        }
    }
}
