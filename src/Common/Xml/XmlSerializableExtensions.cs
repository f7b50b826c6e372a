/*
 * Serializes IXmlSerializable objects to streams or strings through WriteXml, and rebuilds them
 * from bytes or streams by creating a new T and calling ReadXml once the reader sits on the root
 * element.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Common.Xml
{
  public static class XmlSerializableExtensions
  {
    public static void ToStream(this IXmlSerializable argument, System.IO.Stream stream, XmlWriterSettings settings = null)
    {
      settings = settings ?? new XmlWriterSettings() { OmitXmlDeclaration = true };
      // Disposing the writer flushes it; the caller's stream stays open unless the given settings
      // set CloseOutput.
      using (XmlWriter writer = XmlWriter.Create(stream, settings))
      {
        argument.WriteXml(writer);
      }
    }
    public static Stream ToStream(this IXmlSerializable o)
    {
      MemoryStream ms = new MemoryStream();
      using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings()
      {
        Indent = true,
        OmitXmlDeclaration = true
      }))
      {
        o.WriteXml(writer);
      }
      // Rewound so the caller reads from the start; the returned stream belongs to the caller.
      ms.Position = 0;
      return ms;
    }

    public static string ToXml(this IXmlSerializable s)
    {
      StringBuilder sb = new StringBuilder();
      // Fragment conformance lets WriteXml emit several top-level elements instead of a single
      // root.
      XmlWriterSettings xws = new XmlWriterSettings()
      {
        Indent = true,
        OmitXmlDeclaration = true,
        ConformanceLevel = ConformanceLevel.Fragment
      };
      using (XmlWriter xw = XmlWriter.Create(sb, xws))
      {
        s.WriteXml(xw);
      }
      return sb.ToString();
    }

    public static T ToObject<T>(this byte[] content) where T: IXmlSerializable, new()
    {
      MemoryStream ms = new MemoryStream(content);
      using (XmlReader reader = XmlReader.Create(ms))
      {
        reader.MoveToContent();
        T element = new T();
        element.ReadXml(reader);
        return element;
      }
    }

    public static T ToObject<T>(this Stream s) where T:IXmlSerializable,new()
    {
      // With default reader settings, disposing the reader does not close s, so the caller keeps
      // the stream.
      using (XmlReader reader = XmlReader.Create(s))
      {
        reader.MoveToContent();
        T element = new T();
        element.ReadXml(reader);
        return element;
      }
    }
  }
}
