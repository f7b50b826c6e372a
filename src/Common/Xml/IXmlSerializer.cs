using System.Xml;

namespace Common.Xml
{
    /// <summary>
    /// Writes an object as XML and reads it back.
    /// </summary>
    public interface IXmlSerializer
    {
        void Write(object argument, XmlWriter writer);

        object Read(XmlReader reader);
    }
}
