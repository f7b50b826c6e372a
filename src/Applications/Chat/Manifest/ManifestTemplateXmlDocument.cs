/*
 * Loads manifest templates as XML documents from resources embedded in this class's assembly,
 * where a template name maps to a resource of the same name with ".xml" appended. TemplateExists
 * probes for that resource, and OpenTemplate loads it into a new document with whitespace not
 * preserved.
 */
namespace Applications.Chat.Manifest
{
#region using

using System;
using System.Xml;
using Common;

#endregion

/// <summary>
/// Encapsulates the template in an XML document.
/// </summary>
class ManifestTemplateXmlDocument : XmlDocument
{
    ManifestTemplateXmlDocument()
    {		
    }
    public static bool TemplateExists(string template)
    {
        // Any exception raised while opening the resource stream is caught, so the result stays
        // false.
        var result = false;
        try
        {
            using(var stream = typeof(ManifestTemplateXmlDocument).Assembly.GetResourceStream(DeriveTemplateResourceName(template)))
            {
                result = true;
            }
        }
        catch(Exception)
        {
        }
        return result;
    }
    public static ManifestTemplateXmlDocument OpenTemplate(string template)
    {
        // A null name is rejected before a resource name is derived from it.
        if(null == template)
        {
            throw new System.ArgumentException("E4382-15: manifest template required.");
        }
        var name = DeriveTemplateResourceName(template);		
        var xmlDocument = new ManifestTemplateXmlDocument();
        xmlDocument.PreserveWhitespace = false;
        using(var stream = typeof(ManifestTemplateXmlDocument).Assembly.GetResourceStream(name))
        {
            xmlDocument.Load(stream);
            return xmlDocument;
        }
    }
    /// <summary>
    /// Example: "UserManifest" becomes "UserManifest.xml".
    /// </summary>
    static string DeriveTemplateResourceName(string template)
    {
        return template + ".xml";
    }
}
}
