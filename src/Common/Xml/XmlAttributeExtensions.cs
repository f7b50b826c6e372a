/*
 * Extension methods that write typed values as XmlWriter attributes and read them back from
 * XmlReader attributes. Binary data goes through Base64 or Base32Encoding and dates through
 * DateTimeEncoding, so each writer pairs with the reader that uses the same encoding. The readers
 * treat an absent attribute and an empty one alike, and the optional flag chooses between throwing
 * and returning null or a default.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Common.Xml
{
  // XmlAttributeExtensions
  //
  // Summary:
  //     Provides a series of extension methods for XmlReader and XmlWriter

  public static class XmlAttributeExtensions
  {
    /// <summary>
    /// Null with optional set writes nothing; null without it throws.
    /// </summary>
    public static void WriteAttributeBinary(this XmlWriter writer, string name, byte[] arg, bool optional = false)
    {
      if (arg != null)
      {
        writer.WriteAttributeString(name, Convert.ToBase64String(arg));
      }
      else
      {
        if (!optional)
        {
          throw new ArgumentNullException("non-optional argument was null.");
        }
      }
    }

    public static void WriteAttributeBinary32(this XmlWriter writer, string name, byte[] argument, bool optional = false)
    {
      if (argument != null)
      {
        writer.WriteAttributeString(name, Base32Encoding.GetString(argument));
      }
      else
      {
        if (!optional)
        {
          throw new ArgumentException("E2842-03: XML non-optional attribute " + name.Quote() + " was null.");
        }
      }
    }
    public static void WriteAttributeDateTime(this XmlWriter writer, string name, DateTime t)
    {
      writer.WriteAttributeString(name, DateTimeEncoding.EncodeBase36(t));
    }

    /// <summary>
    /// Written with the current culture, which matches the culture-sensitive TryParse in the
    /// readers.
    /// </summary>
    public static void WriteAttribute(this XmlWriter writer, string name, int arg)
    {
      writer.WriteAttributeString(name, arg.ToString());
    }

    public static void WriteAttribute(this XmlWriter writer, string name, long arg)
    {
      writer.WriteAttributeString(name, arg.ToString());
    }

    /// <summary>
    /// Only null is skipped; an empty string is still written as an empty attribute, and
    /// GetOptionalAttribute reads that back as null.
    /// </summary>
    public static void WriteOptionalAttribute(this XmlWriter writer, string name, string value)
    {
      if (value != null)
      {
        writer.WriteAttributeString(name, value);
      }
    }

    public static byte[] GetAttributeBinary(this XmlReader reader, string name, bool optional = false)
    {
      string content = reader.GetAttribute(name);
      // Example: an empty byte array is written as "", and reading it back counts as missing, so
      // it throws unless optional is set, which yields null rather than an empty array.
      if (!string.IsNullOrEmpty(content))
      {
        return Convert.FromBase64String(content);
      }
      else
      {
        if (!optional)
        {
          throw new ArgumentNullException("missing '" + name + "' attribute.");
        }
        return null;
      }
    }

    public static byte[] GetAttributeBinary32(this XmlReader reader, string name, bool optional = false)
    {
      string content = reader.GetAttribute(name);
      if (!string.IsNullOrEmpty(content))
      {
        return Base32Encoding.GetBytes(content);
      }
      else
      {
        if (!optional)
        {
          throw new ArgumentNullException("missing " + name.Quote() + " attribute.");
        }
        return null;
      }
    }

    public static string GetOptionalAttribute(this XmlReader reader, string name)
    {
      string value = reader.GetAttribute(name);
      return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// A null result from DecodeDetect is reported as a missing attribute, whatever the content
    /// was.
    /// </summary>
    public static DateTime ReadAttributeDateTime(this XmlReader reader, string name)
    {
      string content = reader.GetAttribute(name);
      DateTime? result = DateTimeEncoding.DecodeDetect(content);
      if (result == null)
      {
        throw new ArgumentException("E2323-02: XML element missing attribute " + name.Quote() + ".");
      }
      return result.Value;
    }

    /// <summary>
    /// There is no optional form: an absent attribute fails TryParse and throws the same error as a
    /// malformed number.
    /// </summary>
    public static decimal ReadAttributeDecimal(this XmlReader reader, string name)
    {
      if (!decimal.TryParse(reader.GetAttribute(name), out decimal value))
      {
        throw new ArgumentException("E2416-10: XML attribute " + name.Quote() + " decimal value required.");
      }
      return value;
    }

    public static int ReadAttributeInt32(this XmlReader reader, string name, bool optional = false, int defaultvalue = 0)
    {
      int value;
      string w = reader.GetAttribute(name);
      // Whitespace-only content counts as absent, so it gets the default when optional is set.
      w = string.IsNullOrWhiteSpace(w) ? null : w;

      if (w == null)
      {
        if (optional)
        {
          value = defaultvalue;
        }
        else
        {
          throw new ArgumentException("E2374-07: XML attribute " + name.Quote() + " required.");
        }
      }
      else if (!int.TryParse(w, out value))
      {
        // Reached for non-numeric text and for overflow: "2147483648" exceeds Int32.MaxValue, so
        // TryParse fails and this throws.
        throw new ArgumentException("E2374-08: XML attribute " + name.Quote() + " integer value required.");
      }
      return value;
    }

    public static double ReadAttributeDouble(this XmlReader reader, string name, bool optional = false, double defaultvalue = 0.0d)
    {
      double value;
      string w = reader.GetAttribute(name);
      w = string.IsNullOrWhiteSpace(w) ? null : w;

      if (w == null)
      {
        if (optional)
        {
          value = defaultvalue;
        }
        else
        {
          throw new ArgumentException("E2374-16: XML attribute " + name.Quote() + " required.");
        }
      }
      else if (!double.TryParse(w, out value))
      {
        throw new ArgumentException("E2374-17: XML attribute " + name.Quote() + " double value required.");
      }
      return value;
    }

    /// <summary>
    /// MoveToContent skips whitespace, comments and processing instructions;
    /// ReadElementContentAsString then throws XmlException if the local name or namespace differs,
    /// and leaves the reader after the end tag.
    /// </summary>
    public static string ReadSimpleElementContent(this XmlReader reader, string localname, string nsuri)
    {
      reader.MoveToContent();
      return reader.ReadElementContentAsString(localname, nsuri);
    }
  }
}
