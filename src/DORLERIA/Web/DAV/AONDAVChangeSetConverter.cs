/*
 * Writes a ChangeSet for one DAV resource to a response stream, either as a DAV multistatus XML
 * body or, through an embedded XSLT, as a directory listing; it also writes lockdiscovery bodies
 * for locks. Each conversion first renders into the shared _text buffer. CreateWriter or
 * ConvertToDirectoryListing resets that buffer, disposing the writer flushes into it, and Commit
 * then traces it and copies it to the output. The requested format and the base URI are resolved
 * lazily on first use, so WithFormat has to be called before anything reads Format.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Messages;
using Common;
using Common.Xml;
using Communication;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Factory;
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace DORLERIA.Web.DAV
{
    internal class AONDAVChangeSetConverter
    {
        readonly DAVPropRequest _args;
        /// <summary>
        /// Set by WithFormat; it stays null until then, and ValidateFormat fills it with the
        /// default.
        /// </summary>
        DAVContentFormat _formatrequested;
        readonly Lazy<DAVContentFormat> _format;

        /// <summary>
        /// Loads the directory listing stylesheet at most once per process, on the first read of
        /// Transform.
        /// </summary>
        static readonly Lazy<XslCompiledTransform> _transform;
        readonly Lazy<string> _baseuri;

        /// <summary>
        /// Holds the rendered output between conversion and Commit. Every conversion replaces it,
        /// so a conversion must reach Commit before the same instance starts the next one.
        /// </summary>
        StringBuilder _text;

        public string BaseURI => _baseuri.Value;
        public AONDAVObject Argument { get; }

        public DAVContentFormat Format => _format.Value;
        protected XslCompiledTransform Transform => _transform.Value;

        public AONDAVChangeSetConverter(AONDAVObject a, DAVPropRequest? args=null)
        {
            Argument = a;
            _args = args;
            _baseuri = new Lazy<string>(this.ValidateBaseURI);
            _format = new Lazy<DAVContentFormat>(ValidateFormat);
        }

        static AONDAVChangeSetConverter()
        {
            _transform = new Lazy<XslCompiledTransform>(GetDirectoryListingTransform);
        }

        /// <summary>
        /// True when tracing for DAVPropertyTraceFlag is enabled; Commit then logs the full
        /// rendered output.
        /// </summary>
        protected bool ShowOutput
            => ClassTrace.IsTraceEnabled(typeof(DAVPropertyTraceFlag));

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Logs a debug entry only when condition is true. The type name is padded to 30 characters
        /// in the header so entries line up.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Common.Log
                    .CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if(condition)
            {
                Common.Log
                    .CreateWarning()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Must run before Format is first read: the lazy value is fixed on first access, and later
        /// calls leave it unchanged.
        /// </summary>
        public AONDAVChangeSetConverter WithFormat(DAVContentFormat format)
        {
            _formatrequested = format;
            return this;
        }

        /// <summary>
        /// Falls back to DAVDefaultFormat when no format was requested, which makes Convert emit
        /// multistatus XML.
        /// </summary>
        DAVContentFormat ValidateFormat()
        {
            if(_formatrequested==null)
            {
                _formatrequested = new DAVDefaultFormat();
            }

            return _formatrequested;
        }

        /// <summary>
        /// A non-empty Argument.Path is joined by ToPath and wrapped in a leading and a trailing
        /// slash. An empty path gives the single slash of the root.
        /// </summary>
        string ValidateBaseURI()
        {
            string result;

            if (Argument.Path.Length != 0)
            {
                result = "/" + Argument.Path.ToPath() + "/";
            }
            else
            {
                result = "/";
            }

            return result;
        }

        /// <summary>
        /// The directory listing format is written by the listing converter in this class.
        /// </summary>
        public void Convert(ChangeSet cs, Stream output)
        {

            // Chooses the writer by the runtime type of Format. The default and PROPFIND formats
            // share the multistatus path, and any other format throws NotSupportedException.
            switch (Format)
            {
                case DAVDirectoryListingFormat _:
                    ConvertToDirectoryListing(cs, output);
                    break;
                case DAVDefaultFormat _:
                    ConvertToDAVXML(cs, output);
                    break;
                case DAVPropFindFormat _:
                    ConvertToDAVXML(cs, output);
                    break;
                default:
                    throw new NotSupportedException($"E4322-04: AONDAV format [{Format.GetType().Name}] was not supported.");
            }
        }

        /// <summary>
        /// Writes one activelock per handle, with write type, owner and token each wrapped in href,
        /// and the scope taken from IsExclusive. Depth and timeout are fixed values, not read from
        /// the handle, and an empty sequence yields an empty lockdiscovery element.
        /// </summary>
        public void ConvertLocks(Stream output, IEnumerable<ILockHandle> lockhandles)
        {
            using (var w = CreateWriter(output))
            {
                w.WriteStartElement("lockdiscovery");

                foreach (var l in lockhandles)
                {
                    w.WriteStartElement("activelock");

                    WriteLockElement(w, "locktype", "write");
                    WriteLockURI(w, "owner", l.Owner);
                    WriteLockURI(w, "locktoken", l.Token);

                    w.WriteElementString("depth", "infinity");

                    w.WriteElementString("timeout", "Second-3600");

                    WriteLockElement(w, "lockscope", l.IsExclusive ? "exclusive" : "shared");

                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            // Runs after the using block, so the writer has been disposed and flushed into _text
            // before the buffer is copied out.
            this.Commit(output);
        }

        /// <summary>
        /// Variant for lock tokens: WriteOwnerContent writes the owner as XML or text, and the
        /// token's Key becomes the locktoken href. No locktype or lockscope is written on this
        /// path.
        /// </summary>
        public void ConvertLocks(Stream output, IEnumerable<DAVLockToken> tokens)
        {
            using (var w = CreateWriter(output))
            {
                w.WriteStartElement("lockdiscovery");

                foreach (var t in tokens)
                {
                    var spec = t.Spec;

                    w.WriteStartElement("activelock");

                    w.WriteStartElement("owner");
                    WriteOwnerContent(w, spec.Owner);
                    w.WriteEndElement();

                    w.WriteElementString("depth", "infinity");

                    w.WriteElementString("timeout", "Second-3600");

                    w.WriteStartElement("locktoken");
                    w.WriteElementString("href", t.Key);
                    w.WriteEndElement();

                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }

            this.Commit(output);
        }

        void ConvertToDirectoryListing(ChangeSet cs, Stream output)
        {
            // Starts its own buffer because this path writes through a separate XmlWriter, not
            // through CreateWriter.
            _text = new StringBuilder();

            var segdoc = new XmlDocument();
            var h = segdoc.CreateElement("header", "dorleria:4322");
            segdoc.AppendChild(h);

            XmlElement s;
            // The first breadcrumb segment is the root, shown as "$" and linking to "/".
            s = segdoc.CreateElement("segment", "dorleria:4322");
            s.SetAttribute("href", "/");
            s.InnerText = "$";
            h.AppendChild(s);

            // Adds one segment per path element, each linking to the prefix that ends at it. A
            // path of two elements gives three segments: the root, the first element alone, and
            // both elements joined.
            for (int x = 1; x <= Argument.Path.Length; x++)
            {
                s = segdoc.CreateElement("segment", "dorleria:4322");
                s.SetAttribute("href", "/" + Argument.Path.Take(x).ToPath());
                s.InnerText = Argument.Path[x - 1];
                h.AppendChild(s);
            }

            var arg = new XsltArgumentList();

            arg.AddParam("BaseURI", "", BaseURI);
            arg.AddParam("Segments", "", segdoc.DocumentElement);

            using (var input = cs.ToStream())
            using (var reader = XmlReader.Create(input))
            using (var writer = XmlWriter.Create(_text, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
            { 
                GetDirectoryListingTransform().Transform(reader, arg, writer);
            }

            Commit(output);
        }

        /// <summary>
        /// Reads and compiles the stylesheet embedded in this assembly under the resource name
        /// AONDAVDirectoryListing.xslt.
        /// </summary>
        static XslCompiledTransform GetDirectoryListingTransform()
        {
            string resname = "AONDAVDirectoryListing.xslt";

            var result = new XslCompiledTransform();

            using (var s = typeof(AONDAVChangeSetConverter).Assembly.GetResourceStream(resname))
            using (var r = XmlReader.Create(s))
            {
                result.Load(r);
            }

            return result;
        }

        void ConvertToDAVXML(ChangeSet cs, Stream output)
        {
            using (var writer = CreateWriter(output))
            {
                writer.WriteStartElement("multistatus", "DAV:");

                // An existing resource lists the change set's elements and their descendants. A
                // missing one gets a single response for the base URI with supported locks and a
                // 404 status instead.
                if (Argument.IsExisting)
                {
                    WriteElementsRecurse(writer, cs, 0, new string[0]);
                }
                else
                {
                    writer.WriteStartElement("response");

                    writer.WriteElementString("href", BaseURI);
                    EmitSupportedLock(writer);
                    EmitStatus(writer, false);

                    writer.WriteEndElement();
                }
            }

            Commit(output);
        }

        /// <summary>
        /// Each call starts a fresh _text buffer, discarding any output not yet committed, and
        /// wraps an indented XmlWriter that writes no XML declaration.
        /// </summary>
        protected DAVXmlWriter CreateWriter(Stream output)
        {
            _text = new StringBuilder();

            var baseWriter = XmlWriter.Create(_text, new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true });

            return new DAVXmlWriter(baseWriter);
        }

        protected void Commit(Stream output)
        {
            if (ShowOutput)
            {
                Trace(true, "M4322-03: DAV DORLERIA converter output:", _text);
            }


            // Disposing the StreamWriter also closes the output stream, so nothing more can be
            // written to it after Commit.
            using (var writer = new StreamWriter(output))
            { 
                writer.Write(_text);
            }
        }

        /// <summary>
        /// Emits one response per element and recurses into every non-file element. Depth 0 is the
        /// requested resource itself: it keeps the base URI as href, skips the visibility and "$"
        /// filters, and is the only level that lists supported locks. Deeper elements extend the
        /// prefix with their own name. A child "a" of the top element gets prefix ["a"] and its
        /// child "b" gets ["a","b"], each combined with the base URI.
        /// </summary>
        void WriteElementsRecurse(DAVXmlWriter writer, IChangeContainer? c, int depth, IEnumerable<string> prefix)
        {
            foreach (var item in c.Elements)
            {
                if(depth>0)
                {
                    // Below the top level, kinds that are not user-visible and names starting with
                    // "$" are hidden. Everything beneath them is hidden too, because the recursion
                    // is skipped as well.
                    if (!item.Kind.IsUserVisible())
                    {
                        continue;
                    }

                    if (item.Name.StartsWith("$"))
                    {
                        continue;
                    }
                }

                // Anything other than a file counts as a collection, so it is reported with a
                // collection resourcetype and recursed into.
                bool iscollection = item.Kind != Template.file;
                
                writer.WriteStartElement("response");

                string href = BaseURI;
                IEnumerable<string> itemprefix;

                if (depth == 0)
                {
                    // The top element stands for the resource at the base URI, so its own name is
                    // not added to the path.
                    itemprefix = new string[0];
                }
                else
                {
                    itemprefix = prefix.Concat(new string[] { item.Name }).ToArray();
                    href = PathBuilder.CombineURL(href, itemprefix.ToPath(), false);
                }

                writer.WriteElementString("href", href);

                writer.WriteStartElement("propstat");

                writer.WriteStartElement("prop");

                EmitResourceType(writer, iscollection);
                EmitCreationDate(writer, item.R.Incarnation);
                EmitLastModified(writer, item.R.ChangeTime);

                if (depth == 0)
                {
                    EmitSupportedLock(writer);
                }

                // Only file content that exposes a stream and a known size gets getcontentlength;
                // an unknown size omits the property.
                if (item.Kind == Template.file && item.Content is IStreamContent f)
                {
                    if (f.FileSize.HasValue)
                    {
                        EmitContentLength(writer, f.FileSize.Value);
                    }
                }

                writer.WriteEndElement();

                // Status is always 200 here because this method runs only for existing resources.
                EmitStatus(writer, true);

                writer.WriteEndElement();

                writer.WriteEndElement();

                if (iscollection)
                {
                    WriteElementsRecurse(writer, item, 1 + depth, itemprefix);
                }
            }
        }

        /// <summary>
        /// A missing time, or one before 1974, is replaced with the current UTC time, so a default
        /// DateTime never reaches the client. The format appends a literal Z to the printed time.
        /// </summary>
        static void EmitCreationDate(DAVXmlWriter writer, DateTime? ta)
        {
            var creationtime = ta ?? DateTime.UtcNow;

            if (creationtime.Year < 1974) creationtime = DateTime.UtcNow;

            writer.WriteElementString("creationdate", creationtime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        /// <summary>
        /// A missing change time becomes the current UTC time; the "r" format gives the RFC 1123
        /// form used in HTTP dates.
        /// </summary>
        void EmitLastModified(DAVXmlWriter writer, DateTime? ta)
        {
            var lastchangetime = ta ?? DateTime.UtcNow;

            writer.WriteElementString("getlastmodified", lastchangetime.ToString("r"));
        }

        void EmitContentLength(DAVXmlWriter writer, long  l)
        {
            writer.WriteElementString("getcontentlength", l.ToString());
        }

        static void EmitResourceType(DAVXmlWriter writer, bool iscollection)
        {
            writer.WriteStartElement("resourcetype");

            if (iscollection)
            {
                writer.WriteStartElement("collection");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        void EmitStatus(DAVXmlWriter writer, bool existing)
        {
            var status = existing ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found";
            writer.WriteElementString("status", status);
        }

        /// <summary>
        /// Advertises a single lock entry: exclusive scope with write type.
        /// </summary>
        void EmitSupportedLock(DAVXmlWriter writer)
        {
            writer.WriteStartElement("supportedlock");

            writer.WriteStartElement("lockentry");

            writer.WriteStartElement("lockscope");
            writer.WriteStartElement("exclusive");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("locktype");
            writer.WriteStartElement("write");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes owner as XML when it parses as a well-formed fragment, otherwise as escaped text.
        /// The first reader only checks the whole string, so a parse error cannot leave half-copied
        /// nodes in the output. A second reader is needed because the first one has been consumed.
        /// DTDs are prohibited and no resolver is set, and a null or empty owner writes nothing,
        /// which leaves the owner element empty.
        /// </summary>
        static void WriteOwnerContent(DAVXmlWriter writer, string owner)
        {
            if (string.IsNullOrEmpty(owner))
            {
                return;
            }

            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            try
            {
                using (var sr = new StringReader(owner))
                using (var r = XmlReader.Create(sr, settings))
                {
                    while (r.Read()) { }
                }
            }
            catch (XmlException)
            {
                writer.WriteString(owner);
                return;
            }

            using (var sr = new StringReader(owner))
            using (var r = XmlReader.Create(sr, settings))
            {
                writer.WriteNode(r, true);
            }
        }

        void WriteLockURI(DAVXmlWriter writer, string container, string uri)
        {
            writer.WriteStartElement(container);
            writer.WriteElementString("href", uri);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes container holding one empty child named by valuetag, for example locktype holding
        /// an empty write element.
        /// </summary>
        void WriteLockElement(DAVXmlWriter writer, string container, string valuetag)
        {
            writer.WriteStartElement(container);

            writer.WriteStartElement(valuetag);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }
}
