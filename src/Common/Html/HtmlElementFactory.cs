/*
 * Creates elements from tag names by uppercasing the tag and looking it up in a fixed table of
 * element types, each created through its parameterless constructor. An unknown tag becomes a
 * GenericHtmlElement and is reported once per distinct tag. When attributes are given, class goes
 * to Class and every other attribute goes to AdditionalAttributes, keyed by its local name.
 */
using Common.Html.Elements;
using System.Collections.Generic;
using System.Xml;

namespace Common.Html
{
    public static class HtmlElementFactory
    {
        private static readonly Dictionary<string, System.Type> _map;
        private static readonly HashSet<string> _genericused;
        static HtmlElementFactory()
        {
            _map = new Dictionary<string, System.Type>();
            _genericused = new HashSet<string>();

            _map.Add("A", typeof(Hyperlink));
            _map.Add("B", typeof(Bold));
            _map.Add("BODY", typeof(Body));
            _map.Add("BR", typeof(LineBreak));
            _map.Add("CODE", typeof(Code));
            _map.Add("DIV", typeof(Div));
            _map.Add("H1", typeof(Heading));
            _map.Add("HEAD", typeof(Head));
            // HEADER maps to Heading, so it is emitted as h1.
            _map.Add("HEADER", typeof(Heading));
            _map.Add("HTML", typeof(HtmlDocumentRoot));
            _map.Add("IMG", typeof(Image));
            _map.Add("LI", typeof(ListItem));
            _map.Add("META", typeof(Meta));
            _map.Add("P", typeof(Paragraph));
            _map.Add("PRE", typeof(Preformatted));
            _map.Add("SCRIPT", typeof(Script));
            _map.Add("SECTION", typeof(Section));
            _map.Add("SPAN", typeof(Span));
            _map.Add("TABLE", typeof(Table));
            _map.Add("TD", typeof(Cell));
            _map.Add("TH", typeof(HeaderCell));
            _map.Add("TITLE", typeof(Title));
            _map.Add("TR", typeof(Row));
            _map.Add("UL", typeof(UnorderedList));
        }

        public static HtmlElement CreateFromTag(string tag, XmlAttributeCollection attributes)
        {
            HtmlElement e;

            if (_map.TryGetValue(tag.ToUpper(), out var type))
                e = (HtmlElement)System.Activator.CreateInstance(type);
            else
            {
                ReportGenericElement(tag);
                e = new GenericHtmlElement(tag, attributes);
            }

            if (attributes != null)
            {
                // Class becomes null when no class attribute is present.
                e.Class = attributes["class"]?.Value;

                var dictionary = new Dictionary<string, string>();
                if(attributes != null)
                {
                    foreach (XmlAttribute kvp in attributes)
                    {
                        if (kvp.LocalName != "class")
                            dictionary[kvp.LocalName] = kvp.Value;
                    }
                }
                e.AdditionalAttributes = dictionary;
            }

            return e;
        }

        private static void ReportGenericElement(string tag)
        {
            // The lock serialises Add calls from concurrent callers. The set keeps the tag's
            // original case, so "Foo" and "foo" are each reported once.
            lock (_genericused)
            {
                if (_genericused.Add(tag))
                    Common.Log.Forward("W2331-01: HTML was using generic for {0} element.", tag.Quote());
            }
        }
    }
}
