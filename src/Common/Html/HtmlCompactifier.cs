/*
 * Copies an XML-form HTML document from an XmlReader to an XmlWriter and inlines registered
 * embedded resources along the way. A script whose src, or a link whose href, exactly matches a
 * registered name is replaced by a script or style element that holds that resource's text.
 * Resources are registered through the fluent WithResourceAssembly and WithResource calls before
 * Execute runs, and each resource is read at most once, when it is first inlined. A reference that
 * matches no resource is logged and copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace Common.Html
{
    public class HtmlCompactifier
    {
        /// <summary>
        /// Holds a resource stream and reads it to text on the first Content access, then caches
        /// that text for any later inlines.
        /// </summary>
        private class ResourceEntry
        {
            private readonly Lazy<string> _readit;

            public readonly string Name;
            public string Content => _readit.Value;

            public ResourceEntry(string name, System.IO.Stream content)
            {
                Name = name;
                _readit = new Lazy<string>(() => new System.IO.StreamReader(content).ReadToEnd());
            }
        }

        private readonly Dictionary<string, ResourceEntry> _map;
        private Assembly _assembly;

        public HtmlCompactifier()
        {
            _map = new Dictionary<string, ResourceEntry>();
        }

        /// <summary>
        /// Call this before WithResource, because WithResource resolves each stream at once from
        /// the assembly set here, or from this class's own assembly when none is set.
        /// </summary>
        public HtmlCompactifier WithResourceAssembly(Assembly assembly)
        {
            _assembly = assembly;
            return this;
        }

        public HtmlCompactifier WithResource(string name)
        {
            // A missing resource throws FileNotFoundException instead of registering null, and
            // Dictionary.Add throws if a name is registered twice.
            var content = (_assembly ?? GetType().Assembly).GetResourceStream(name) ?? throw new System.IO.FileNotFoundException($"Resource {name.Quote()} was not found.");
            _map.Add(name, new ResourceEntry(name, content));
            return this;
        }

        public void Execute(XmlReader reader, XmlWriter writer)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (ShouldCopyElement(reader, writer))
                        {
                            writer.WriteStartElement(reader.LocalName, reader.NamespaceURI);
                            writer.WriteAttributes(reader, false);
                            // An empty element produces no EndElement node, so its end tag is
                            // written here to keep the writer's nesting balanced.
                            if (reader.IsEmptyElement && reader.IsStartElement())
                                writer.WriteEndElement();
                        }
                        break;

                    case XmlNodeType.EndElement:
                        writer.WriteEndElement();
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Text at depth 0, which lies outside the root element, is dropped.
                        if (reader.Depth > 0)
                            writer.WriteString(reader.Value);
                        break;
                }
            }
        }

        private bool ShouldCopyElement(XmlReader reader,XmlWriter writer)
        {
            var onward = true;

            var localname = reader.LocalName;
            if ("script".Equals(localname))
            {
                var src = reader.GetAttribute("src");
                if (!string.IsNullOrWhiteSpace(src))
                {
                    if (TryReplaceScript(localname, src, writer))
                    {
                        // Moves the reader onto the script's EndElement so that the original body
                        // is discarded. The outer loop's next Read then steps past that node, so
                        // no second end tag is written.
                        if (reader.IsStartElement() && !reader.IsEmptyElement)
                        {
                            while (reader.NodeType != XmlNodeType.EndElement)
                                reader.Read();
                        }

                        onward = false;
                    }
                }
            }
            else
            if ("link".Equals(localname))
            {
                var src = reader.GetAttribute("href");
                if (!string.IsNullOrWhiteSpace(src))
                    onward = !TryReplaceScript("style", src, writer);
            }
            else
            if ("style".Equals(localname))
            {
                // The style body is written raw so that characters in the CSS are not escaped. An
                // empty style element skips this branch and is copied as it is.
                if (reader.IsStartElement() && !reader.IsEmptyElement)
                {
                    writer.WriteStartElement("style");

                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Text:
                            case XmlNodeType.Whitespace:
                            case XmlNodeType.SignificantWhitespace:
                                writer.WriteRaw(reader.Value);
                                break;
                        }
                        reader.Read();
                    }

                    writer.WriteEndElement();

                    onward = false;
                }
            }

            return onward;
        }

        private bool TryReplaceScript(string tag, string href, XmlWriter writer)
        {
            // The lookup key is the exact src or href text, and on a miss the caller copies the
            // original element.
            if (!_map.TryGetValue(href, out var entry))
            {
                Log.Warning("[{0}] resource {1} was not found.", this, href.Quote());
                return false;
            }

            var content = entry.Content;

            writer.WriteStartElement(tag);
            writer.WriteString("\r\n");
            writer.WriteRaw(content);
            writer.WriteString("\r\n");
            writer.WriteEndElement();

            return true;
        }
    }
}
