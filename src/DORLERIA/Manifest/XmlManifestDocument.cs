/*
 * Lazily parsed view of an XML manifest, kept on an XmlDocument subclass that is also the editable
 * template. Each public property reads a Lazy field that runs a namespace-qualified XPath query
 * against the root element the first time it is read, then keeps the result. Mutators edit the DOM
 * through GetContainer, GetParticipant and RemoveContainer. Afterwards they replace either every
 * Lazy (Invalidate) or only the one they affect, so the next read parses again. Schema validation
 * fills a shared error list that ValidateErrors and Error report. A root element must be loaded
 * before any property is read or edited, because every query starts from DocumentElement.
 */
using DORLERIA;
using DORLERIA.Exceptions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Validation;
using Common;
using Common.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;

namespace DORLERIA.Manifest
{
    /// <summary>
    /// The (lazy) XML document representation of an DORLERIA manifest.
    /// </summary>
    internal class XmlManifestDocument : XmlDocument, IPublicationManifest, IPublicationManifestTemplate
    {
        /// <summary>
        /// Each property here returns a Lazy created in Invalidate or in one of the narrower
        /// Invalidate methods. The first read runs the XPath parse, and the result stays cached
        /// until a mutator replaces that field.
        /// </summary>
        public DORLERIA.Publications.PublicationACL AccessControl => _accesscontrol.Value;
        public IEnumerable<byte[]> Anchors => _anchors.Value;
        public string Author => _author.Value;
        public string CollectionURI => _collectionuri.Value;
        public ManifestKind CollectionTemplate => _collectiontemplate.Value;
        public string CommonName => _commonname.Value;
        public string Description => _description.Value;
        public string DisplayName => _displayname.Value;
        /// <summary>
        /// A new exception is built on every read from the current error list: all messages joined
        /// by newlines, or null when the list is empty.
        /// </summary>
        public Exception Error => ValidateErrors.Any() ? new ApplicationException("E4424-04: manifest validation failed:\n" + ValidateErrors.Select(e => e.Message).ToSeparatorList("\n")) : null;
        public IReadOnlyCollection<string> Keywords => _keywords.Value;
        /// <summary>
        /// The same literal is used for the schema lookup. XPath queries do not use it, though: NM
        /// binds the prefix to whatever namespace the loaded root actually has.
        /// </summary>
        public static string ManifestNamespaceURI => "quasadex:schema:manifest";
        public string MainContentURI => _maincontenturi.Value;
        public string ManifestKindText => DocumentElement.LocalName;
        private XmlNamespaceManager NM => _nm.Value;
        public IEnumerable<SharingParticipant> Participants => _participants.Value;
        public string PublicationIdentifier => _publicationidentifier.Value;
        public DateTime PublicationDate => _publicationdate.Value;
        public IEnumerable<PublicationResult> Publications => _publications.Value;
        public PublisherInfo PublisherInfo => _publisherinfo.Value;
        public IEnumerable<PublicationReference> References => _references.Value;
        public IEnumerable<string> Repositories => _repositories.Value;
        public IEnumerable<ServiceDescriptor> Services => _services.Value;
        public XmlSchema Schema => _schema.Value;
        /// <summary>
        /// The root's local name is parsed case-sensitively as a ManifestKind. A root named
        /// "UserManifest" gives ManifestKind.UserManifest, and an unknown name gives
        /// default(ManifestKind).
        /// </summary>
        public ManifestKind Template => Enum.TryParse(ManifestKindText, out ManifestKind v) ? v : default;
        public TransformationRules Transformations => _transformations.Value;
        /// <summary>
        /// This exposes the live list. ValidateSchema clears and refills it, while Invalidate swaps
        /// in a new empty list.
        /// </summary>
        public IEnumerable<Exception> ValidateErrors => _validationerrors;

        /// <summary>
        /// Create an instance.
        /// </summary>
        /// <param name="schemaset">An XML schema set containing a schema definition applicable to the manifest.</param>
        public XmlManifestDocument(XmlSchemaSet schemaset)
        {
            // Schemas must be set for Validate to work later. Invalidate only creates Lazy
            // wrappers and runs no query, so construction works on an empty document.
            Schemas = schemaset;
            Invalidate();
        }

        /// <summary>
        /// Read on every warning call, so tracing can be switched on and off at runtime for
        /// validation warnings.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(XmlManifestDocument));

        /// <summary>
        /// Get a debug string.
        /// </summary>
        /// <returns></returns>
        public string ToDebugString()
        {
            // Save writes the indented XML without a declaration. The stream is rewound to 0
            // before the reader reads it, because Save leaves the position at the end. Disposing
            // the reader also disposes the stream.
            using (var ms = new MemoryStream())
            {
                using (var reader = new StreamReader(ms))
                {
                    Save(ms);
                    ms.Position = 0;
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Check a condition and throw a standard exception.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        protected void Check(bool condition, string message = null)
        {
            // With no message supplied, the generic check message is used.
            if (!condition)
                throw new ApplicationException(message ?? "M4515-04: manifest document check.");
        }

        /// <summary>
        /// Issue a warning conditionally.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        /// <param name="data"></param>
        protected void Warning(bool condition, string message, params object[] data)
        {
            // The data array is attached to the log entry as given. Nothing is logged when the
            // condition is false.
            if (condition)
                Log.CreateWarning().WithHeader(message).WithStackTrace().WithData(data).Submit();
        }

        /// <summary>
        /// Resets every cached view, including the namespace manager and the validation error list.
        /// Use it after a DOM edit that may touch more than one property. No XPath runs here;
        /// queries run only when a property is next read.
        /// </summary>
        private void Invalidate()
        {
            _schema = new Lazy<XmlSchema>(ValidateXmlSchema);
            _validationerrors = new List<Exception>();
            _displayname = new Lazy<string>(() => ReadString("m:DisplayName"));
            _collectionuri = new Lazy<string>(() => ReadString("m:CollectionURI"));
            _maincontenturi = new Lazy<string>(() => ReadString("m:MainContentURI"));
            _transformations = new Lazy<TransformationRules>(() => ReadTransformations("m:Transformations"));
            // ToArray materializes the deferred iterators, so a cached value is enumerated once
            // and then stays fixed.
            _publications = new Lazy<PublicationResult[]>(() => ReadPublications("m:Publications/m:Publication").ToArray());
            _services = new Lazy<ServiceDescriptor[]>(() => ReadServiceDescriptors("m:Services/m:Service").ToArray());
            _participants = new Lazy<SharingParticipant[]>(() => ReadParticipants("m:Participants").ToArray());
            _description = new Lazy<string>(() => ReadString("m:Description"));
            _commonname = new Lazy<string>(() => ReadString("m:CommonName"));
            // Anchors are derived from the Keywords section (see ExtractAnchors), not from a
            // separate element.
            _anchors = new Lazy<byte[][]>(() => ValidateAnchors().ToArray());
            // NM is itself lazy. It picks up the root's namespace on first use after each
            // Invalidate, so replacing the root element needs an Invalidate.
            _nm = new Lazy<XmlNamespaceManager>(ValidateNamespaceManager);
            _author = new Lazy<string>(() => ReadString("m:Author"));
            _keywords = new Lazy<HashSet<string>>(() => ReadKeywords("m:Keywords/m:Text"));
            // The identifier's source element depends on Template, which is read from the root
            // name.
            _publicationidentifier = new Lazy<string>(ValidatePublicationIdentifier);
            _collectiontemplate = new Lazy<ManifestKind>(() => ReadManifestKind("m:CollectionTemplate"));
            // With optional set, a missing PublicationDate yields default(DateTime). Malformed
            // text still throws, but only when the property is first read.
            _publicationdate = new Lazy<DateTime>(() => ReadDateTime("m:PublicationDate", optional: true));
            _publisherinfo = new Lazy<PublisherInfo>(() => ReadPublisherInfo("m:PublisherInfo"));
            // These three sections also have their own reset methods, so mutators that touch only
            // one of them can avoid a full Invalidate.
            InvalidateRepositories();
            InvalidateAccessControl();
            InvalidateReferences();
        }

        private void InvalidateReferences()
        {
            _references = new Lazy<PublicationReference[]>(() => ReadReferences("m:References/m:Reference").ToArray());
        }

        private void InvalidateAccessControl()
        {
            _accesscontrol = new Lazy<PublicationACL>(() => ReadAccessControl("m:AccessControl"));
        }

        private void InvalidateRepositories()
        {
            _repositories = new Lazy<string[]>(() => ReadRepositories("m:Repositories"));
        }

        private XmlSchema ValidateXmlSchema()
        {
            // Returns null when the set holds no schema for the manifest namespace.
            return Schemas.Schemas("quasadex:schema:manifest").OfType<XmlSchema>().FirstOrDefault();
        }

        private XmlNamespaceManager ValidateNamespaceManager()
        {
            var nm = new XmlNamespaceManager(NameTable);
            // XPath 1.0 matches unprefixed names only to no-namespace nodes. Every query in this
            // class therefore uses "m:", bound here to the root's namespace URI.
            nm.AddNamespace("m", DocumentElement.NamespaceURI);
            return nm;
        }

        private IEnumerable<byte[]> ValidateAnchors()
        {
            // Anchors are collected from every Keywords child of the root, in document order.
            return DocumentElement.SelectNodes("m:Keywords", NM).OfType<XmlElement>().SelectMany(ExtractAnchors);
        }

        private string ValidatePublicationIdentifier()
        {
            // UserManifest reads m:UPN, RepositoryManifest reads m:Location, and every other kind,
            // including default, reads m:PublicationIdentifier.
            return Template == ManifestKind.UserManifest ? ReadString("m:UPN") : Template == ManifestKind.RepositoryManifest ? ReadString("m:Location") : ReadString("m:PublicationIdentifier");
        }

        /// <summary>
        /// The XPath is evaluated relative to container, or the root when none is given. An element
        /// yields InnerText (all descendant text concatenated), an attribute yields its value, and
        /// no match yields null. Any other node type, such as a text() result, throws
        /// NotSupportedException.
        /// </summary>
        private string ReadString(string xpath, XmlElement container = null)
        {
            container = container ?? DocumentElement;
            var node = container.SelectSingleNode(xpath, NM);
            switch (node)
            {
                case XmlElement element:
                    return element.InnerText;
                case XmlAttribute ea:
                    return ea.Value;
                case null:
                    return null;
                default:
                    throw new NotSupportedException($"E4424-03: node {node.NodeType} was not supported.");
            }
        }

        private DateTime ReadDateTime(string xpath, XmlElement container = null, bool optional = false)
        {
            // There are three outcomes. Present and parseable gives the value, parsed with the
            // current culture. Present but unparseable throws E4983-09. Absent throws E4983-08
            // unless optional, in which case it returns default(DateTime).
            return ReadString(xpath, container) is string s ? DateTime.TryParse(s, out DateTime dtv) ? dtv : throw new ArgumentException($"E4983-09: datetime argument malformed.") : !optional ? throw new ArgumentException($"E4983-08: element {xpath.Quote()} required.") : default;
        }

        private PublicationACL ReadAccessControl(string xpath)
        {
            // A missing AccessControl element gives an empty ACL, never null.
            switch (DocumentElement.SelectSingleNode(xpath, NM))
            {
                case XmlElement element:
                    return ReadAclFromElement(element);
                case null:
                    return new PublicationACL();
                default:
                    throw new ArgumentException("E4424-05: node type not supported.");
            }
        }

        /// <summary>
        /// Each child element's local name must match a PublicationPermission exactly (ignoreCase
        /// is false). Its text is split on spaces and line breaks, and each token becomes one
        /// entry. For example, &lt;Read&gt;u1 u2&lt;/Read&gt; adds u1 and u2 with Read.
        /// </summary>
        private PublicationACL ReadAclFromElement(XmlElement element)
        {
            var acl = new PublicationACL();
            foreach (var ce in element.ChildNodes.OfType<XmlElement>())
            {
                if (!Enum.TryParse(ce.LocalName, false, out PublicationPermission permission))
                    throw new ArgumentException($"E4424-06: permission {ce.LocalName.Quote()} was not accepted.");
                var arguments = ce.InnerText.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                foreach (var arg in arguments)
                    acl.WithEntry(arg, permission);
            }
            return acl;
        }

        private HashSet<string> ReadKeywords(string xpath)
        {
            // Blank entries are dropped, the rest are trimmed, and the HashSet removes exact
            // duplicates, so " a " and "a" collapse into one keyword.
            return DocumentElement.SelectNodes(xpath, NM).OfType<XmlElement>().Select(e => e.InnerText).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).ToHashSet();
        }

        private string[] ReadRepositories(string xpath)
        {
            // Each Repository text is normalized before Distinct, so spellings that normalize to
            // the same string appear once. Distinct uses the default case-sensitive string
            // comparison.
            return DocumentElement.SelectNodes(xpath + "/m:Repository", NM).OfType<XmlElement>().SelectMany(ReadRepository).Distinct().ToArray();
        }

        /// <summary>
        /// Written as a one-item iterator so that ReadRepositories can use SelectMany.
        /// </summary>
        private IEnumerable<string> ReadRepository(XmlElement e)
        {
            yield return RepositoryUriValidator.NormalizeRepositoryURI(e.InnerText);
        }

        private TransformationRules ReadTransformations(string xpath)
        {
            // Returns null, not an empty rule set, when the section has no child elements. Each
            // child adds a rule named by its local name, with ApplyTo taken from GetAttribute,
            // which gives an empty string when the attribute is absent.
            TransformationRules tr = null;
            foreach (var e in DocumentElement.SelectNodes(xpath + "/m:*", NM).OfType<XmlElement>())
            {
                tr = tr ?? new TransformationRules();
                tr.AddRule(e.LocalName, e.GetAttribute("ApplyTo"));
            }
            return tr;
        }

        private IEnumerable<PublicationResult> ReadPublications(string xpath)
        {
            // Deferred: the query runs when the result is enumerated. The Lazy in Invalidate
            // materializes it once, but GetNotifications hands the iterator out directly, so each
            // enumeration of that result queries again.
            foreach (var element in DocumentElement.SelectNodes(xpath, NM).OfType<XmlElement>())
            {
                yield return ReadPublication(element);
            }
        }

        private PublicationResult ReadPublication(XmlElement e)
        {
            var pr = new PublicationResult
            {
                ContentKey = e.ReadAttributeBinary32("ContentKey"),
                ContentType = e.ReadAttributeString("ContentType"),
                Index = e.ReadAttributeString("Index", true),
                Bindings = new List<PublicationBinding>(),
            };
            // Every stored Binding is read back with disposition Published. SetPublications writes
            // only Attached bindings, so a write followed by a read turns Attached into Published.
            foreach (XmlElement be in e.SelectNodes("m:Binding", NM))
            {
                var pb = new PublicationBinding
                {
                    AnchorKey = be.ReadAttributeBinary32("AnchorKey"),
                    RepositoryURI = be.ReadAttributeString("RepositoryURI"),
                    PublicationTime = be.ReadAttributeDateTime("PublicationTime", true),
                    Disposition = PublicationBindingDisposition.Published,
                };
                pr.Bindings.Add(pb);
            }
            return pr;
        }

        private PublisherInfo ReadPublisherInfo(string xpath)
        {
            PublisherInfo rv = null;
            // Null when the PublisherInfo element is absent.
            if (DocumentElement.SelectSingleNode(xpath, NM) is XmlElement e)
            {
                rv = new PublisherInfo
                {
                    PublisherName = e.ReadAttributeString("PublisherName"),
                    Version = e.ReadAttributeInt32("Version"),
                };
            }
            return rv;
        }

        private IEnumerable<SharingParticipant> ReadParticipants(string xpath)
        {
            foreach (var element in DocumentElement.SelectNodes(xpath + "/m:Participant", NM).OfType<XmlElement>())
            {
                yield return ReadParticipant(element);
            }
        }

        private SharingParticipant ReadParticipant(XmlElement element)
        {
            var sp = new SharingParticipant();
            sp.UserName = element.ReadAttributeString("UserName");
            // Role is read with the flag set. When the attribute is null, Role keeps the
            // SharingParticipant default. An unrecognized value, compared case-insensitively, logs
            // a warning and becomes Unspecified.
            string rstr = element.ReadAttributeString("Role", true);
            if (rstr != null)
            {
                if (Enum.TryParse(rstr, true, out SharingRole rv))
                {
                    sp.Role = rv;
                }
                else
                {
                    Warning(true, $"W4545-06: participant role {rstr.Quote()} was not supported.");
                    sp.Role = SharingRole.Unspecified;
                }
            }
            return sp;
        }

        private PublicationReference ReadReference(XmlElement element)
        {
            PublicationReference pubref = new PublicationReference();
            // The identifier is the element's trimmed text. Repository and Relation come from "@"
            // paths relative to this element, and are null when the attribute is absent.
            pubref.PublicationIdentifier = element.InnerText?.Trim();
            pubref.RepositoryLocation = ReadString("@Repository", element);
            pubref.Relation = ReadString("@Relation", element);
            return pubref;
        }

        private IEnumerable<PublicationReference> ReadReferences(string xpath)
        {
            foreach (var element in DocumentElement.SelectNodes(xpath, NM).OfType<XmlElement>())
            {
                yield return ReadReference(element);
            }
        }

        private ManifestKind ReadManifestKind(string xpath)
        {
            // Unspecified is returned only when the element is missing. TryParse overwrites rv on
            // failure, so an unrecognized value gives default(ManifestKind) after the warning.
            ManifestKind rv = ManifestKind.Unspecified;
            if (ReadString(xpath) is string s)
            {
                if (!Enum.TryParse(s, out rv))
                {
                    Warning(true, $"W4951-05: manifest kind argument {s.Quote()} was not supported.");
                }
            }
            return rv;
        }

        private IEnumerable<ServiceDescriptor> ReadServiceDescriptors(string xpath)
        {
            foreach (var element in DocumentElement.SelectNodes(xpath, NM).OfType<XmlElement>())
            {
                yield return ReadServiceDescriptor(element);
            }
        }

        private ServiceDescriptor ReadServiceDescriptor(XmlElement element)
        {
            var sd = new ServiceDescriptor();
            sd.ServiceKind = element.ReadAttributeString("Kind");
            sd.Location = element.ReadAttributeString("Location", true);
            return sd;
        }

        private void ReportValidationEvent(object sender, ValidationEventArgs e)
        {
            string where = null;
            // Every event is recorded regardless of its severity, so schema warnings also count as
            // failures in ValidateSchema.
            _validationerrors.Add(e.Exception);
            if (e.Exception is XmlSchemaException se)
            {
                where = $" at ({se.LineNumber},{se.LinePosition})";
            }
            Warning(Verbose, $"W4431-10: XML manifest validation failed{where}:", e.Exception);
        }

        /// <summary>
        /// Validate the XML document's schema.
        /// </summary>
        /// <param name="nothrow">Do not throw on validation errors.</param>
        /// <returns></returns>
        internal bool ValidateSchema(bool nothrow)
        {
            // The list is cleared first so it reflects only this run. Passing a handler makes
            // XmlDocument.Validate report through it instead of throwing.
            _validationerrors.Clear();
            Validate(ReportValidationEvent);
            if (_validationerrors.Any())
            {
                Warning(Verbose, "W4440-01: XML manifest schema error:", _validationerrors.Select(e => e.Message).ToSeparatorList("\n"), ToDebugString());
                // With nothrow set, a failed validation returns false instead of throwing
                // ManifestValidationException.
                if (!nothrow)
                    throw new ManifestValidationException("E4435-11: DORLERIA manifest " + ManifestKindText.Quote() + " schema validation:", _validationerrors);
            }

            // True only when the handler recorded no event.
            return _validationerrors.Count == 0;
        }

        public string GetPropertyText(string propname)
        {
            // A name containing a colon is used as the XPath as given. Otherwise it is prefixed,
            // so "Author" becomes "m:Author".
            propname = propname.Contains(":") ? propname : "m:" + propname;
            return ReadString(propname);
        }

        public bool GetPropertyBoolean(string propname)
        {
            // A missing element gives false. Present text goes through bool.Parse, which throws
            // FormatException for anything other than true or false. Unlike GetPropertyText, the
            // "m:" prefix is always added.
            bool rval = false;
            string xpath = "m:" + propname;
            if (ReadString(xpath) is string s)
                rval = bool.Parse(s);
            return rval;
        }

        public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp)
        {
            // The username is quoted with XPathLiteral so that quotes in it cannot break the
            // predicate. The result is not cached.
            return ReadPublications("m:Participants/m:Participant[@UserName=" + XPathLiteral(sp.UserName) + "]/m:Notification");
        }

        public override void Save(Stream s)
        {
            // This is the same output format that ToDebugString returns.
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (var xw = XmlWriter.Create(s, settings))
            {
                this.WriteTo(xw);
            }
        }

        public void ValidateSchema() => ValidateSchema(false);

        public void SetPropertyText(string propname, string value, bool required = false)
        {
            // Blank or whitespace values count as null. A null value throws when required;
            // otherwise it removes the element instead of writing an empty one.
            value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (value == null && required)
                throw new ArgumentException("E4950-05: property " + propname.Quote() + " value required.");
            if (value is not null)
            {
                // Creates the m:propname child of the root if absent. Setting InnerText replaces
                // any existing children, and the full Invalidate is needed because propname can be
                // any property.
                var container = GetContainer(propname);
                container.InnerText = value;
                Invalidate();
            }
            else
            {
                RemoveContainer(propname);
            }
        }

        public void RemoveProperty(string propname)
        {
            RemoveContainer(propname);
        }

        public void SetPermission(string username, PublicationPermission permission)
        {
            // Adds the entry to the current ACL and writes the result with replace set, so the
            // written ACL is exactly that result.
            SetPermissions(AccessControl.WithEntry(username, permission), true);
        }

        public void SetPermissions(PublicationACL acl, bool replace = false)
        {
            var stored = AccessControl;
            // With replace, the given ACL is normalized and written on its own; otherwise it is
            // merged into the stored one. The container is then emptied and rebuilt with one
            // element per permission.
            var updated = replace ? acl.Normalize() : stored.Merge(acl);
            var container = GetContainer("AccessControl");
            container.RemoveAll();
            foreach (var e in WriteAclToElements(updated))
                container.AppendChild(e);
            InvalidateAccessControl();
        }

        public void SetPublications(IEnumerable<PublicationResult> publications, SharingParticipant sp)
        {
            publications = publications ?? new List<PublicationResult>();
            string elementName;
            XmlElement element;
            // With no participant, results go to the root's Publications as Publication elements.
            // With a participant, they go to that participant's element as Notification elements,
            // and the participant is created if absent.
            if (sp == null)
            {
                elementName = "Publication";
                element = GetContainer("Publications");
            }
            else
            {
                elementName = "Notification";
                element = GetParticipant(sp);
            }
            while (element.FirstChild != null) element.RemoveChild(element.FirstChild);
            foreach (var res in publications)
            {
                // Only bindings marked Attached are written. A result with none of them is skipped
                // entirely.
                var bindings = res.Bindings.Where(eb => eb.Disposition == PublicationBindingDisposition.Attached).ToArray();
                if (bindings.Length > 0)
                {
                    XmlElement pe = CreateElement(elementName, DocumentElement.NamespaceURI);
                    SetAttributeKey(pe, "ContentKey", res.ContentKey);
                    pe.SetAttribute("ContentType", res.ContentType);
                    pe.SetAttribute("Index", res.Index);
                    foreach (var bnd in bindings)
                    {
                        XmlElement be = CreateElement("Binding", DocumentElement.NamespaceURI);
                        SetAttributeKey(be, "AnchorKey", bnd.AnchorKey);
                        be.SetAttribute("RepositoryURI", bnd.RepositoryURI);
                        // The "O" format writes a round-trip ISO 8601 timestamp.
                        be.SetAttribute("PublicationTime", bnd.PublicationTime.ToString("O"));
                        pe.AppendChild(be);
                    }
                    element.AppendChild(pe);
                }
            }
            // Only the publications cache is reset here.
            _publications = new Lazy<PublicationResult[]>(() => ReadPublications("m:Publications/m:Publication").ToArray());
        }

        public void SetKeywords(params string[] keywords)
        {
            // Each keyword is trimmed, Unicode-normalized and has its whitespace runs collapsed; a
            // null entry throws. Keywords already present are skipped, and the document is changed
            // and invalidated only when something new remains.
            var kwset = keywords.Select(NormalizeText).OfType<string>().Where(u => !Keywords.Contains(u)).ToHashSet();
            if (kwset.Any())
            {
                var container = GetContainer("Keywords");
                foreach (string keyword in kwset)
                {
                    XmlElement ce = CreateElement("Text", DocumentElement.NamespaceURI);
                    ce.InnerText = keyword;
                    container.AppendChild(ce);
                }
                Invalidate();
            }
        }

        public void AddAnchor(byte[] anchor)
        {
            // Anchors are stored base32-encoded as Anchor elements inside Keywords, where
            // ExtractAnchors decodes them. The duplicate check compares the exact text.
            string akval = anchor.ToBase32();
            var container = GetContainer("Keywords");
            if (container.SelectSingleNode("m:Anchor[text() = " + akval.CQuote() + "]", NM) == null)
            {
                XmlElement ae = CreateElement("Anchor", DocumentElement.NamespaceURI);
                ae.InnerText = akval;
                container.AppendChild(ae);
            }
        }

        public void AddRepository(string location)
        {
            // The location is normalized first and then checked case-insensitively against
            // existing repositories, so it is added only when new.
            location = RepositoryUriValidator.NormalizeRepositoryURI(location);
            if (!Repositories.Any(u => u.Equals(location, StringComparison.InvariantCultureIgnoreCase)))
            {
                XmlElement container = GetContainer("Repositories");
                XmlElement element = CreateElement("Repository", DocumentElement.NamespaceURI);
                element.InnerText = location;
                container.AppendChild(element);
                InvalidateRepositories();
            }
        }

        public void AddRepositories(IEnumerable<string> arguments)
        {
            var existing = Repositories.ToHashSet();
            // Here membership uses the HashSet's default case-sensitive comparison on the
            // normalized URIs, and the addendum set removes duplicates within the input.
            var addendum = arguments.Select(RepositoryUriValidator.NormalizeRepositoryURI).Where(u => !existing.Contains(u)).ToHashSet();
            if (addendum.Any())
            {
                XmlElement container = GetContainer("Repositories");
                XmlElement element;
                foreach (var u in addendum)
                {
                    element = CreateElement("Repository", DocumentElement.NamespaceURI);
                    element.InnerText = u;
                    container.AppendChild(element);
                }
                InvalidateRepositories();
            }
        }

        public void AddParticipant(SharingParticipant sp)
        {
            // GetParticipant creates the participant with its role if absent. Setting Role again
            // also updates the role of an existing participant.
            XmlElement pe = GetParticipant(sp);
            pe.SetAttribute("Role", sp.Role.ToString());
        }

        public void AddParticipants(SharingGroup sgroup)
        {
            foreach (var sp in sgroup.Participants)
                AddParticipant(sp);
        }

        public bool RemoveParticipant(string username)
        {
            bool rval = false;
            // createif is false, so a missing Participants element returns false without creating
            // one.
            XmlElement container = GetContainer("Participants", false);
            if (container != null)
            {
                XmlElement ce;
                // Only the first participant with that username is removed, and the participants
                // cache is reset only when one was found.
                if ((ce = container.SelectSingleNode(GetParticipantQuery(username), NM) as XmlElement) != null)
                {
                    container.RemoveChild(ce);
                    _participants = new Lazy<SharingParticipant[]>(() => ReadParticipants("m:Participants").ToArray());
                    rval = true;
                }
            }
            return rval;
        }

        public void AddReference(PublicationReference pubref)
        {
            XmlElement container = GetContainer("References");
            XmlElement e;
            string xpath;
            // Relation and repository are optional, and the identifier is required (null throws).
            // All three are trimmed and whitespace-collapsed for the duplicate check.
            string? relation = NormalizeText(pubref.Relation, true); ;
            string? repository = NormalizeText(pubref.RepositoryLocation, true); ;
            string? publicationid = NormalizeText(pubref.PublicationIdentifier, false);
            // The query matches an existing Reference with the same text and the same attributes.
            // An absent value must also be absent in the document. For example, a null relation
            // becomes "not(@Relation)".
            xpath = "m:Reference[text()=" + XPathLiteral(publicationid) + " and " + (relation is null ? "not(@Relation)" : "@Relation=" + XPathLiteral(relation)) + " and " + (repository is null ? "not(@Repository)" : "@Repository=" + XPathLiteral(repository)) + "]";
            if (container.SelectSingleNode(xpath, NM) is not XmlElement)
            {
                e = CreateElement("Reference", DocumentElement.NamespaceURI);
                if (pubref.Relation is not null)
                    e.SetAttribute("Relation", pubref.Relation);
                if (pubref.RepositoryLocation is not null)
                    e.SetAttribute("Repository", pubref.RepositoryLocation);
                e.InnerText = pubref.PublicationIdentifier;
                container.AppendChild(e);
                InvalidateReferences();
            }
        }

        public void SetServices(IEnumerable<ServiceDescriptor> services)
        {
            // A null or empty sequence changes nothing. Services are appended without clearing, so
            // repeated calls add more Service elements.
            if (services?.Any() ?? false)
            {
                XmlElement container = GetContainer("Services");
                XmlElement e;
                foreach (var sd in services)
                {
                    e = CreateElement("Service", DocumentElement.NamespaceURI);
                    e.SetAttribute("Kind", sd.ServiceKind);
                    if (!string.IsNullOrEmpty(sd.Location))
                    {
                        e.SetAttribute("Location", sd.Location);
                    }
                    container.AppendChild(e);
                }
            }
        }

        public void SetPublisherInfo(PublisherInfo info)
        {
            // The PublisherInfo element is created if absent, and the three attributes are written
            // onto it.
            XmlElement container = GetContainer("PublisherInfo");
            container.WriteAttributeString("PublisherName", info.PublisherName);
            container.WriteAttributeDateTime("PublicationTime", info.PublicationTime);
            container.WriteAttributeInt32("Version", info.Version);
        }

        private void SetAttributeKey(XmlElement pe, string aname, byte[] value)
        {
            pe.SetAttribute(aname, Base32Encoding.GetString(value));
        }

        /// <summary>
        /// Returns the first m:localname child of the root. When none exists and createif is true,
        /// a new one is appended at the end of the root; otherwise it returns null.
        /// </summary>
        private XmlElement GetContainer(string localname, bool createif = true)
        {
            XmlElement ce;
            if ((ce = DocumentElement.SelectSingleNode("m:" + localname, NM) as XmlElement) == null && createif)
            {
                ce = CreateElement(localname, DocumentElement.NamespaceURI);
                DocumentElement.AppendChild(ce);
            }
            return ce;
        }

        private XmlElement GetParticipant(SharingParticipant sp, bool createif = true)
        {
            var username = sp.UserName;
            // An invalid username throws before anything changes. The Participants container is
            // then created if absent, whatever createif is.
            Check(UserNameValidator.IsValidUserName(username), "E4523-21: participant username missing or malformed.");
            XmlElement container = GetContainer("Participants");
            XmlElement pe;
            if ((pe = container.SelectSingleNode(GetParticipantQuery(username), NM) as XmlElement) == null && createif)
            {
                pe = CreateElement("Participant", DocumentElement.NamespaceURI);
                pe.SetAttribute("UserName", username);
                pe.SetAttribute("Role", sp.Role.ToString());
                container.AppendChild(pe);
            }
            return pe;
        }

        private void RemoveContainer(string localname)
        {
            // Removes only the first matching child, and invalidates only when something was
            // actually removed.
            XmlNode ce = DocumentElement.SelectSingleNode("m:" + localname, NM);
            if (ce != null)
            {
                DocumentElement.RemoveChild(ce);
                Invalidate();
            }
        }

        private IEnumerable<XmlElement> WriteAclToElements(PublicationACL acl)
        {
            // Entries are grouped by permission into one element named after the permission, with
            // UPNs separated by spaces. This is the inverse of ReadAclFromElement: Read entries u1
            // and u2 become <Read>u1 u2</Read>. The result is deferred and built when
            // SetPermissions enumerates it.
            return acl.Entries.GroupBy(e => e.Permission).Select(e =>
            {
                XmlElement element = CreateElement(e.Key.ToString(), DocumentElement.NamespaceURI);
                element.InnerText = e.Select(u => u.UPN).ToSeparatorList(" ");
                return element;
            });
        }

        private string NormalizeText(string argument) => NormalizeText(argument, false);

        /// <summary>
        /// Null returns null when optional and otherwise throws ArgumentNullException. Other text
        /// is trimmed, Unicode-normalized and has each whitespace run replaced by a single space,
        /// so "  a \t b " becomes "a b".
        /// </summary>
        private string NormalizeText(string argument, bool optional)
        {
            string? s = argument switch
            {
                null => optional ? null : throw new ArgumentNullException(nameof(argument)),
                _ => argument.Trim().Normalize()
            };
            if (s != null)
                s = new Regex(@"\s+").Replace(s, m => " ");
            return s;
        }

        /// <summary>
        /// Bare text in Keywords and Text elements is normalized and hashed with SHA-256. Anchor
        /// elements are decoded from base32, and any other element name throws. Other node kinds,
        /// such as comments, are skipped. Output follows document order.
        /// </summary>
        private IEnumerable<byte[]> ExtractAnchors(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Text:
                        yield return NormalizeText(node.Value).ToSHA256();
                        break;
                    case XmlNodeType.Element:
                        switch (node.LocalName)
                        {
                            case "Anchor":
                                yield return Base32Encoding.GetBytes(node.InnerText);
                                break;
                            case "Text":
                                yield return NormalizeText(node.InnerText).ToSHA256();
                                break;
                            default:
                                throw new ArgumentException("E4506-10: keyword element " + node.LocalName.CQuote() + " was not supported.");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The query is relative to the Participants container, not the root.
        /// </summary>
        private string GetParticipantQuery(string username)
        {
            return $"m:Participant[@UserName={XPathLiteral(username)}]";
        }

        /// <summary>
        /// XPath 1.0 has no escape for quotes, so the value is wrapped in whichever quote it does
        /// not contain. When it contains both, it is split into a concat. For example, a'b"c
        /// becomes concat('a', "'", 'b"c'). Null becomes ''.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            value = value ?? string.Empty;
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        private static object _schemalock = new object();
        /// <summary>
        /// Shared by ReportValidationEvent, which appends to it, and ValidateSchema, which clears
        /// and reads it. Invalidate replaces it with a new instance.
        /// </summary>
        private List<Exception> _validationerrors;
        /// <summary>
        /// Every Lazy field below is reassigned rather than reset in place. Any reference taken
        /// from the old Lazy before a mutation keeps the earlier parse.
        /// </summary>
        private Lazy<TransformationRules> _transformations;
        private Lazy<SharingParticipant[]> _participants;
        private Lazy<PublicationReference[]> _references;
        private Lazy<PublicationResult[]> _publications;
        private Lazy<DateTime> _publicationdate;
        private Lazy<PublisherInfo> _publisherinfo;
        private Lazy<ManifestKind> _collectiontemplate;
        private Lazy<ServiceDescriptor[]> _services;
        private Lazy<PublicationACL> _accesscontrol;
        private Lazy<string> _publicationidentifier;
        private Lazy<XmlNamespaceManager> _nm;
        private Lazy<string[]> _repositories;
        private Lazy<string> _collectionuri;
        private Lazy<string> _maincontenturi;
        private Lazy<string> _description;
        private Lazy<string> _displayname;
        private Lazy<string> _commonname;
        private Lazy<HashSet<string>> _keywords;
        private Lazy<byte[][]> _anchors;
        private Lazy<string> _author;
        private Lazy<XmlSchema> _schema;
    }
}
