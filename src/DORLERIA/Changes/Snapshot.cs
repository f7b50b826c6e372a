/*
 * Reads and writes one snapshot record as XML. The element's attributes carry the content key, the
 * snapshot time and an optional label, author and locator. Each child "head" element carries one
 * head's id, start and current values, a terminated flag and a last-update time. ReadXml expects
 * the reader to be positioned on the snapshot element: it reads that element's attributes first,
 * then walks its children. WriteXml emits the same element and attribute names. GetSchema throws.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Common;
using Common.Xml;
using DORLERIA.Serialization;

namespace DORLERIA.Changes
{
    public class Snapshot : IXmlSerializable
    {
        public Snapshot() { }

        public XmlSchema GetSchema() { throw new NotSupportedException(); }

        public void ReadXml(XmlReader reader)
        {
            // Heads are gathered in a list and copied to the array only at the end, so after
            // ReadXml Heads is a new array, empty when there are no head children.
            List<Head> heads = new List<Head>();
            ContentKey = reader.GetAttributeBinary("sref");
            SnapshotTime = reader.ReadAttributeDateTime("ts");
            Label = reader.GetOptionalAttribute("label");
            Author = reader.GetOptionalAttribute("a");
            Locator = reader.GetOptionalAttribute("l");
            // IsStartElement moves to content first. A self-closing element has no children and no
            // end tag, so it is skipped whole, because ReadStartElement and ReadEndElement would
            // fail on it.
            if (reader.IsStartElement() && !reader.IsEmptyElement)
            {
                reader.ReadStartElement();
                while (true)
                {
                    reader.MoveToContent();
                    // Child elements other than "head" are skipped. Only the first
                    // non-element node, normally the end tag, ends the loop.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.LocalName == "head")
                        {
                            Head head = new Head();
                            head.SourceID = reader.GetAttributeBinary("id");
                            head.Start = reader.GetAttributeBinary("start");
                            head.Current = reader.GetAttributeBinary("current", true);
                            // Only the exact text "1" counts as terminated; a missing attribute or
                            // any other value reads as false.
                            head.IsTerminated = reader.GetAttribute("terminated") == "1";
                            // The decode result is ignored, so a missing or malformed tlast does
                            // not stop reading.
                            DateTimeEncoding.TryDecodeU10(reader.GetAttribute("tlast"), out head.LastUpdate); 
                            // Skip moves past the whole head element, including anything nested in
                            // it, so the next MoveToContent lands on the following sibling or on
                            // the parent's end tag.
                            reader.Skip();
                            heads.Add(head);
                        }
                        else
                            reader.Skip();
                    }
                    else 
                        break;
                }
                reader.ReadEndElement();
            }
            else
                reader.Skip();
            Heads = heads.ToArray();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("snapshot");
            writer.WriteAttributeBinary("sref", ContentKey, true);
            writer.WriteAttributeDateTime("ts", SnapshotTime);
            if (Label != null) writer.WriteAttributeString("label", Label);
            if (Author != null) writer.WriteAttributeString("a", XmlChangeSetSerializer.ConvertAuthor(Author));
            if (Locator != null) writer.WriteAttributeString("l", Locator);
            // A null Heads writes no head elements; reading that output back gives an empty array,
            // not null.
            if (Heads != null)
            {
                foreach (Head head in Heads)
                {
                    writer.WriteStartElement("head");
                    writer.WriteAttributeBinary("id", head.SourceID, false);
                    writer.WriteAttributeBinary("start", head.Start);
                    writer.WriteAttributeBinary("current", head.Current, true);
                    // The terminated attribute is written only when true, which matches the read
                    // side, where its absence means false.
                    if (head.IsTerminated) writer.WriteAttributeString("terminated", "1");
                    writer.WriteAttributeString("tlast", DateTimeEncoding.EncodeU10(head.LastUpdate));
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }
        public byte[] ContentKey { get; set; }
        public Head[] Heads { get; set; }
        public DateTime SnapshotTime { get; set; }
        public string Label { get; set; }
        public object Author { get; set; }
        public string Locator { get; set; }
    }
}
