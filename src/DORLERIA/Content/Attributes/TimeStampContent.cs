using System;
using System.Xml;
using Common;
using DORLERIA.Attributes;

namespace DORLERIA.Content.Attributes
{
    /// <summary>
    /// StructuredContent representation of a DataTimeEncoding.
    /// </summary>
    public class TimeStampContent : StructuredContent
    {
        /// <summary>The XML tag name of this class: ts.</summary>
        public const string TagName = "ts";

        /// <summary>The value of this timestamp.</summary>
        public DateTime Value {get;set;}

        public TimeStampContent() {}

        public TimeStampContent(DateTime value) {Value = value;}

        public override void ReadXml(XmlReader reader)
        {
            // The timestamp lives in the "v" attribute, not in the element body; the body is
            // skipped without being read.
            Value = DateTimeEncoding.DecodeBase36(reader.GetAttribute("v"));
            // Skip moves the reader past the whole element, including any children, so the next
            // sibling is positioned correctly.
            reader.Skip();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(TagName);
            // The value is written base-36 encoded and must stay symmetric with DecodeBase36 in
            // ReadXml.
            writer.WriteAttributeString("v", DateTimeEncoding.EncodeBase36(this.Value));
            writer.WriteEndElement();
        }

    }
}
