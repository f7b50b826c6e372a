/*
 * Turns a ChangeSet into an in-memory DAV multistatus document, with one response per user-visible
 * element at every level. Hrefs are formed from the configured base segments plus each element's
 * path. Convert starts the document and hands its root to ConvertChanges, which walks the change
 * tree recursively and appends all responses flat under that same root. Every element is created
 * through CreateElement with the D prefix in the DAV: namespace.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Messages;
using DORLERIA.Web.DAV.Abstract;
using Common;
using Communication.Interfaces;
using Communication.Server.DAV;
using System;
using System.Linq;
using System.Xml;
using static Communication.Diagnostics.DAVPropertyTraceFlag;

namespace DORLERIA.Web.DAV
{
    public class AONDAVChangeSetConverter4329: AONDAVBase
    {
        public const string NamespaceURI = "DAV:";
        /// <summary>
        /// Segments placed before every href; empty until WithBaseURI sets them.
        /// </summary>
        public string[] BaseURI { get; private set; }

        public AONDAVChangeSetConverter4329()
        {
            BaseURI = new string[0];
        }

        public AONDAVChangeSetConverter4329 WithBaseURI(params string[] segments)
        {
            BaseURI = segments;
            return this;
        }

        public DAVXmlDocument Convert(ChangeSet cset)
        {
            DAVXmlDocument result = new DAVXmlDocument();

            var root = result.Initialize("multistatus");

            Trace(false, $"M4332-06: @Convert {BaseURI.ToPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...", cset.ToDebugString());
            ConvertChanges(root, cset, new string[0], 0);

            return result;
        }

        /// <summary>
        /// Creates a namespaced child under parent and sets its text only when innertext is given.
        /// It then lets populate add children to the new element.
        /// </summary>
        XmlElement CreateElement(XmlElement parent,
            string name,
            string? innertext=null,
            Action<XmlElement?>? populate = null)
        {
            var result = parent.OwnerDocument!.CreateElement("D", name, NamespaceURI);

            parent.AppendChild(result);

            if(innertext!=null)
            {
                result.InnerText = innertext;
            }

            if(populate!=null)
            {
                populate(result);
            }

            return result;
        }

        void ConvertChanges(XmlElement root, IChangeContainer container, string[] path,int level=0)
        {
            // Kinds that are not user-visible are skipped at every level, including the top, and
            // their subtrees are never visited.
            foreach (var ch in container.Elements.Where(e => e.Kind.IsUserVisible()))
            {
                var response = CreateElement(root, "response");

                // The top level keeps path unchanged, so its elements map to the base URI itself;
                // deeper elements append their name. With BaseURI ["files"], a top element's href
                // is "/" plus the joined base. Its child "a" gets "/" plus the base joined with
                // "a".
                var segments = level == 0 ? path : path.Concat(new string[] { ch.Name }).ToArray();

                CreateElement(
                    response,
                    "href",
                    "/" + BaseURI.Concat(segments).ToPath());

                var propstat = CreateElement(response, "propstat");

                var prop = CreateElement(propstat, "prop");

                // A null populate leaves resourcetype empty for non-containers.
                CreateElement(
                    prop,
                    "resourcetype",
                    populate: ch.Kind.IsContainer() ? (Action<XmlElement?>)(e => CreateElement(e!, "collection")) : null);

                CreateElement(
                    prop,
                    "creationdate",
                    this.ConvertIncarnationTime(ch.Incarnation));

                CreateElement(
                    prop,
                    "getlastmodified",
                    this.ConvertLastModifiedTime(ch.ChangeTime));

                if (ch.Content is IStreamContent f)  
                {
                    if (f.FileSize.HasValue)
                    {
                        CreateElement(
                            prop,
                            "getcontentlength",
                            f.FileSize.Value.ToString());
                    }

                    // The etag is the Base32 text of the content's original digest, and it is left
                    // out when no digest is known.
                    var digest = f.OriginalDigest;

                    if (digest != null)
                    {
                        CreateElement(
                            prop,
                            "getetag",
                            digest.ToBase32());
                    }
                }

                // Only top-level responses advertise supported locks.
                if (level == 0)
                {
                    CreateElement(
                        prop,
                        "supportedlock",
                        populate: this.PopulateSupportedLock);
                }

                CreateElement(
                    propstat,
                    "status",
                    "HTTP/1.1 200 OK");

                // Recurses into every visible element, not only containers. The child responses go
                // under the same root, not nested inside this response.
                this.ConvertChanges(
                    root,
                    ch,
                    segments,
                    level+1);
            }
        }

        void PopulateSupportedLock(XmlElement element)
        {
            var entry = CreateElement(element, "lockentry");

            var scope = CreateElement(entry, "lockscope");
            CreateElement(scope, "exclusive");
            var type = CreateElement(entry, "locktype");
            CreateElement(type, "write");

        }

        string ConvertLastModifiedTime(DateTime? ta)
        {
            var lastchangetime = ta ?? DateTime.UtcNow;

            var result = lastchangetime.ToString("r");

            return result;
        }

        /// <summary>
        /// A null time becomes the current UTC time, and a creation time before 1974 is also
        /// replaced before formatting.
        /// </summary>
        string ConvertIncarnationTime(DateTime? ta)
        {
            var creationtime = ta ?? DateTime.UtcNow;

            if (creationtime.Year < 1974) creationtime = DateTime.UtcNow;

            var result = creationtime.ToString("yyyy-MM-ddTHH:mm:ssZ");

            return result;
        }
    }
}
