/*
 * Downloads a page with HttpClient, reads the name and content of meta tags whose parent is head,
 * and maps them into a SiteInfo. Open Graph names are preferred, with plain names as the fallback.
 * The full collection of properties is attached as well, so callers can read tags the typed fields
 * do not cover. The class is static and holds no state, so separate calls share nothing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using HtmlAgilityPack;
using Common;

using static Common.Log;

namespace Presentation.PHTML
{
    /// <summary>
    /// GetSiteInfo fills title, type, url, image, description, site_name, locale and Properties.
    /// The audio, video and Elements fields stay null.
    /// </summary>
    public class SiteInfo
    {
        public string title;
        public string type;
        public string image;
        public string url;
        public string description;
        public string audio;
        public string locale;
        public string video;
        public string site_name;
        public NameValueCollection Properties;
        public List<object> Elements;
    }

    public static class SiteInfoReader
    {
        /// <summary>
        /// Fixed at false, so the Trace calls in this class never log.
        /// </summary>
        static bool Verbose => false;

        static void Trace(bool condition, string message, params object[] data)
        {
            if(condition)
                CreateDebug().WithHeader("[{0,-30}] {1}", nameof(SiteInfoReader), message).WithData(data).Submit();
        }
        static void Warning(bool condition, string message, params object[] data)
        {
            if(condition)
                CreateWarning().WithHeader("[{0,-30}] {1}", nameof(SiteInfoReader), message).WithData(data).Submit();
        }

        /// <summary>
        /// A new handler and client are created for each call and disposed when the call finishes.
        /// GetStreamAsync throws HttpRequestException for a non-success status code, so no SiteInfo
        /// comes back in that case. Parsing happens inside the using block because the response
        /// stream closes with it.
        /// </summary>
        public static async Task<SiteInfo> GetSiteInfo(Uri uri)
        {
            var properties = new NameValueCollection();

            using (var handler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ValidateServerCertificate,
            })
            using (var client = new HttpClient(handler))
            using (var htmlcontent = await client.GetStreamAsync(uri))
            {
                var dom = new HtmlDocument();
                dom.Load(htmlcontent, true);
                string value = default(string);

                foreach (var node in dom.DocumentNode.DescendantsAndSelf())
                {
                    // Meta tags outside head are ignored. When a tag has both attributes, the
                    // property attribute is used instead of name.
                    if (node.Name == "meta" && node.ParentNode?.Name == "head")
                    {
                        HtmlAttribute key = node.Attributes["property"] ?? node.Attributes["name"];
                        HtmlAttribute content = node.Attributes["content"];
                        string property = key?.Value;
                        // A tag missing either a key or a content value is skipped. Later tags
                        // with the same key overwrite earlier ones.
                        if (property != null && (value = content?.Value) != null)
                        {
                            // Decodes entities left in the attribute value, so "A &amp;amp; B"
                            // becomes "A &amp; B".
                            value = WebUtility.HtmlDecode(value);
                            Trace(Verbose, "M4559-14: " + property.PadRight(20) + " = " + value);
                            properties[property] = value;
                        }
                        value = null;
                    }

                }
            }

            var result = new SiteInfo();
            result.Properties = properties;
            // A NameValueCollection built with the default constructor compares keys without
            // regard to case, so a tag named "OG:Title" also matches. og:title is used when
            // present; otherwise the plain "title" meta tag is used.
            result.title = GetPropertyValue(properties, "og:title", "title");
            result.type = GetPropertyValue(properties, "og:type");
            result.url = GetPropertyValue(properties, "og:url");
            result.image = GetPropertyValue(properties, "og:image");
            result.description = GetPropertyValue(properties, "og:description", "description");
            result.site_name = GetPropertyValue(properties, "og:site_name");
            result.locale = GetPropertyValue(properties, "og:locale");
            return result;
        }

        /// <summary>
        /// Accepts a certificate only when the platform reported no SSL policy errors. A name
        /// mismatch or chain error makes GetStreamAsync fail.
        /// </summary>
        static bool ValidateServerCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return System.Net.Security.SslPolicyErrors.None == errors;
        }

        /// <summary>
        /// Returns the value of the first name, in the order given, that has a non-null value. It
        /// returns null if none of them do or if no names are passed.
        /// </summary>
        private static string GetPropertyValue(NameValueCollection p, params string[] names)
        {
            string value = null;
            foreach (var name in names)
            {
                var e = p[name];
                if (null != e)
                {
                    value = e;
                    break;
                }
            }
            return value;
        }
    }
}
