/*
 * Extension methods that read typed attribute values from an XmlElement and write them back, plus
 * helpers that serialize an element to indented text and load a document from bytes.
 * XmlElement.GetAttribute returns an empty string for a missing attribute, so the readers test for
 * blank text and then either throw or return the caller's default when optional is set. DateTime
 * values round-trip through the "O" format in UTC.
 */
using System;
using System.Globalization;
using System.Xml;
using Common.Exceptions;

namespace Common.Xml
{
  //
  // Summary:
  //     Provides a series of extension methods for XmlElement and XmlDocument

  public static class XmlDocumentExtensions
  {
    public static string ToIndentedXml(this XmlElement element)
    {
      var sb = new System.Text.StringBuilder();
      // Omitting the declaration leaves just the element markup; the writer is disposed before sb
      // is read, so all buffered output reaches it.
      using (XmlWriter writer = XmlWriter.Create(sb,
        new XmlWriterSettings()
        {
          OmitXmlDeclaration = true,
          Indent = true
        }))
      {
        element.WriteTo(writer);
      }
      return sb.ToString();
    }

    public static string ReadAttributeString(this XmlElement element, string attribute, bool optional = false, string defaultvalue = null)
    {
      string value = element.GetAttribute(attribute);
      // Whitespace-only values count as absent too, so optional returns defaultvalue instead of
      // the spaces.
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          value = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E3464-02: attribute " + attribute.Quote() + " required.");
        }
      }
      return value;
    }

    public static long ReadAttributeLong(this XmlElement element, string attribute, bool optional = false, long defaultvalue = 0)
    {
      string value = element.GetAttribute(attribute);
      long intvalue;
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          intvalue = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E3552-03: attribute " + attribute.Quote() + " required.");
        }
      }
      else
      {
        // Example: "12x" or a value beyond long range fails TryParse and throws E3552-04, while an
        // empty attribute takes the optional path.
        if (!long.TryParse(value, out intvalue))
        {
          throw new XmlAttributeException("E3552-04: attribute " + attribute.Quote() + " integer value required.");
        }
      }
      return intvalue;
    }

    public static int ReadAttributeInt32(this XmlElement element, string attribute, bool optional = false, int defaultvalue = 0)
    {
      string value = element.GetAttribute(attribute);
      int intvalue;
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          intvalue = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E4848-03: attribute " + attribute.Quote() + " required.");
        }
      }
      else
      {
        if (!int.TryParse(value, out intvalue))
        {
          throw new XmlAttributeException("E4848-04: attribute " + attribute.Quote() + " integer value required.");
        }
      }
      return intvalue;
    }

    public static double ReadAttributeDouble(this XmlElement element, string attribute, bool optional = false, double defaultvalue = 0.0d)
    {
      string value = element.GetAttribute(attribute);
      double decvalue;
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          decvalue = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E3561-13: attribute " + attribute.Quote() + " required.");
        }
      }
      else
      {
        // Parsing uses the current culture, so the accepted decimal separator depends on the
        // thread's culture.
        if (!double.TryParse(value, out decvalue))
        {
          throw new XmlAttributeException("E3561-14: attribute " + attribute.Quote() + " integer value required.");
        }
      }
      return decvalue;
    }

    public static bool ReadAttributeBoolean(this XmlElement element, string attribute, bool optional = false, bool defaultvalue = false)
    {
      string value = element.GetAttribute(attribute);
      bool boolvalue;
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          boolvalue = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E3561-13: attribute " + attribute.Quote() + " required.");
        }
      }
      else
      {
        // Matching ignores case: "TRUE" and "1" give true, "False" and "0" give false, and
        // anything else, such as "yes", throws.
        switch (value.ToLower())
        {
          case "true":
          case "1":
            boolvalue = true;
            break;

          case "false":
          case "0":
            boolvalue = false;
            break;

          default:
            throw new XmlAttributeException("E3757-04: attribute " + attribute.Quote() + " boolean value required.");
        }
      }
      return boolvalue;
    }

    public static byte[] ReadAttributeBinary32(this XmlElement element, string attribute, bool optional = false, byte[] defaultvalue = null)
    {
      string value = element.GetAttribute(attribute);
      byte[] decvalue;
      if (string.IsNullOrWhiteSpace(value))
      {
        if (optional)
        {
          decvalue = defaultvalue;
        }
        else
        {
          throw new XmlAttributeException("E3563-04: attribute " + attribute.Quote() + " required.");
        }
      }
      else
      {
        // Invalid Base32 text throws rather than returning defaultvalue, even when optional is
        // set.
        if (!Base32Encoding.TryGetBytes(value, out decvalue))
        {
          throw new XmlAttributeException("E3563-03: attribute " + attribute.Quote() + " base32 value required.");
        }
      }
      return decvalue;
    }

    public static DateTime ReadAttributeDateTime(this XmlElement element, string attribute, bool optional = false, DateTime defaultvalue = default(DateTime))
    {
      DateTime dtvalue;
      string value;
      // The default is assigned first and survives only when the attribute is empty and optional
      // is set.
      dtvalue = defaultvalue;
      value = element.GetAttribute(attribute);
      // Only an empty value counts as absent here, so whitespace-only text goes to the parser and
      // throws as malformed.
      if (!string.IsNullOrEmpty(value))
      {
        // AdjustToUniversal converts a value that carries an offset to UTC, which matches what
        // WriteAttributeDateTime stores.
        if (!DateTime.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime w))
        {
          throw new ArgumentException("E4447-10: datetime attribute value malformed.");
        }
        dtvalue = w;
      }
      else
      {
        if (!optional)
        {
          throw new ArgumentException("E4447-10: attribute " + attribute.Quote() + " required.");
        }
      }
      return dtvalue;
    }

    public static void WriteAttributeString(this XmlElement element, string attribute, string value, bool optional = false)
    {
      // A blank value is never written: with optional set it is silently skipped, otherwise it
      // throws.
      if (string.IsNullOrWhiteSpace(value))
      {
        if (!optional)
        {
          throw new ArgumentException("E4604-14: attribute " + attribute.Quote() + " is mandatory.");
        }
      }
      else
      {
        element.SetAttribute(attribute, value);
      }
    }

    public static void WriteAttributeDateTime(this XmlElement element, string attribute, DateTime value)
    {
      // ToUniversalTime treats a DateTime of Unspecified kind as local time before formatting.
      value = value.ToUniversalTime();
      element.SetAttribute(attribute, value.ToString("O", CultureInfo.InvariantCulture));
    }

    public static void WriteAttributeInt32(this XmlElement element, string attribute, Int32 ivalue)
    {
      // Formatted with the current culture and read back by ReadAttributeInt32.
      element.SetAttribute(attribute, ivalue.ToString());
    }

    //----------------------------
    // Binary Array

    public static void LoadBinary(this XmlDocument dom, byte[] argument)
    {
      // StreamReader decodes the bytes as UTF-8 unless a byte order mark names another encoding,
      // so an encoding given in the XML declaration does not change how the bytes are read.
      using (var memory = new System.IO.MemoryStream(argument))
      {
        using (var reader = new System.IO.StreamReader(memory, System.Text.Encoding.UTF8))
        {
          dom.Load(reader);
        }
      }
    }
  }
}
