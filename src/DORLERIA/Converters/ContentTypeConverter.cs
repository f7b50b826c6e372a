using System.Web;

namespace DORLERIA.Converters
{
    /// <summary>
    /// Gives the MIME content type of a file by its name's extension.
    /// </summary>
    public static class ContentTypeConverter
    {
        /// <summary>
        /// The content type registered for the extension of <paramref name="filename"/>;
        /// "application/octet-stream" for an unknown one.
        /// </summary>
        public static string GetContentType(string filename)
        {
            return MimeMapping.GetMimeMapping(filename);
        }
    }
}
