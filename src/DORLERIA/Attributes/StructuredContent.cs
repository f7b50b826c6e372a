using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORLERIA.Attributes
{
    /// <summary>
    /// Content of a change that is not a stream: a small XML element (text, timestamp...) written
    /// into the change set itself. Each subclass names its element by a public const TagName.
    /// </summary>
    public abstract class StructuredContent : IXmlSerializable
    {
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>Reads the element the reader stands on and moves past it.</summary>
        public abstract void ReadXml(XmlReader reader);

        /// <summary>Writes the whole element, start and end tag included.</summary>
        public abstract void WriteXml(XmlWriter writer);
    }
}
