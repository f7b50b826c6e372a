/*
 * Reads and writes AnchorData as XML. Load lets the object parse itself from the first content
 * node of the caller's stream. Save writes indented XML with no declaration into a new
 * MemoryStream that the caller owns.
 */
using System.IO;
using System.Xml;
using DORLERIA.Interfaces;

namespace DORLERIA.Serialization
{
    /// <summary>
    /// Serializes root information stub block.
    /// </summary>
    public class AnchorDataSerializer
    {
        public AnchorData Load(Stream content)
        {
            var data = new AnchorData();
            using (XmlReader reader = XmlReader.Create(content))
            {
                reader.MoveToContent();

                data.ReadXml(reader);
            }
            return data;

        }

        public Stream Save(AnchorData data)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                data.WriteXml(writer);
            }
            // Disposing the writer flushes its buffered output into ms. Rewinding only after that
            // lets the caller read the whole document from the start.
            ms.Position = 0;

            return ms;
        }
    }
}
