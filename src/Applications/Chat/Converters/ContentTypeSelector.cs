/*
 * Maps file names or extensions to content categories and resource strings: image detection, icon
 * file names, icon resource keys and embedding template names. Each method lowercases the result
 * of Path.GetExtension, so "photo.JPG" and ".jpg" match alike.
 */
using DORLERIA.Changes;
using System.IO;

namespace Applications.Chat.Converters
{
	internal class ContentTypeSelector
	{
        /// <summary>
        /// Only the part from the last dot counts, so an argument without a dot returns false. A
        /// null argument makes Path.GetExtension return null, and ToLower then throws.
        /// </summary>
        public static bool IsImageContentType(string extension)
        {
            bool result = false;
            switch (extension = Path.GetExtension(extension).ToLower())
            {
                case ".gif":
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".svg":
                    result = true;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Any extension other than .pdf falls back to the generic file icon.
        /// </summary>
        public static string GetIconFileName(string extension)
		{
			string result = "file.png";

			switch (extension = Path.GetExtension(extension).ToLower())
			{
				case ".pdf":
					result = "pdf.png";
					break;
			}

			return result;
		}

		/// <summary>
		/// Builds a resource key. A file named "notes.PDF" gives "{CHAT.R.Icon.pdf}", directories
		/// and roots give the folder key, and other kinds give the "something" key.
		/// </summary>
		public static string GetIconResource(Template kind, string extension)
		{
			string result;
			string iconname;

			switch (kind)
			{
				case Template.root:
				case Template.directory:
					iconname = "folder";
					break;
				case Template.file:
					switch (extension = Path.GetExtension(extension).ToLower())
					{
						case ".pdf":
						case ".xml":
							iconname = extension.Substring(1);
							break;
						default:
							iconname = "file";
							break;
					}
					break;
				default:
					iconname = "something";
					break;
			}

			result = "{CHAT.R.Icon." + iconname + "}";

			return result;
		}
        /// <summary>
        /// Null passes through as null; otherwise "Contact" gives "{CHAT.R.Contact.Icon}".
        /// </summary>
        public static string GetIconFromManifestKind(string manifestkind)
        {
            return manifestkind == null ? null : "{CHAT.R." + manifestkind + ".Icon}";
        }

        /// <summary>
        /// Returns null for any extension not listed, .svg included.
        /// </summary>
        public static string GetEmbeddingTemplateFromFileName(string extension)
        {
            string result = null;

            switch (extension = Path.GetExtension(extension).ToLower())
            {
                case ".png":
                case ".jpeg":
                case ".jpg":
                case ".gif":
                    result = "image-embedding";
                    break;
                case ".uri":
                    result = "uri-embedding";
                    break;
            }

            return result;
        }
    }
}
