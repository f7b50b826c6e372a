using System;
using System.Xml;
using Common;
using DORLERIA.Attributes;

namespace DORLERIA.Content.Attributes
{
    /// <summary>
    /// StructuredContent representation of a text element.
    /// </summary>
    public class TextContent : StructuredContent
    {
        /// <summary>The XML tag name of this class: text.</summary>
        public const string TagName = "text";

        /// <summary>The value of this text content element.</summary>
        public string Text;

        /// <summary>
        /// Writes the element even when Text is null or empty, so the tag is always present; an
        /// empty element reads back as an empty string, not null.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(TagName);
            if (!String.IsNullOrEmpty(Text))
            {
                writer.WriteString(Text);
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // Reads the whole element content and advances past the end tag, so a null Text
            // written earlier comes back as an empty string.
            Text = reader.ReadElementContentAsString();
        }
    }
}
