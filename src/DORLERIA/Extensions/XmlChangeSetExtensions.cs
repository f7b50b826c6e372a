/*
 * Renders a changeset as an XML string by serializing it into an in-memory stream, then reading
 * that stream back as text.
 */
using System.IO;
using DORLERIA.Changes;
using DORLERIA.Serialization;

namespace DORLERIA.Extensions;

public static class XmlChangeSetExtensions
{
    public static string ToXml(this ChangeSet cset)
    {
        MemoryStream s;
        var serializer = new XmlChangeSetSerializer(true);
        using (s = new MemoryStream())
        {
            serializer.Write(cset, s);
            // Rewinds after writing; without it the reader would start at the end and return an
            // empty string.
            s.Position = 0;
            using (var reader = new StreamReader(s))
                return reader.ReadToEnd();
        }
    }
}
