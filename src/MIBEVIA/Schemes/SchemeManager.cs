/*
 * Gives access to one scheme. It is a state machine that, on the first request, downloads the
 * scheme's manifest.xml and each service directory it lists over HTTP. It then records the
 * certificates and network endpoints found there and answers queued requests for the manifest, the
 * endpoints and credentials by key identifier. Public calls post events that the StatefulObject
 * base hands to the handlers registered in the constructor. Requests that arrive while loading are
 * parked and replayed once Ready is entered, or completed with an exception on failure or
 * shutdown. SchemeManifestDocument reads and builds the scheme XML, and ServiceRegistrationHelper
 * builds and parses the registration exchange.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using MIBEVIA.Data.Network;
using MIBEVIA.Security;
using System.Linq;

using Msn = System.Numerics;
using MIBEVIA.Exceptions;
using MIBEVIA.Diagnostics;
using System.IO;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using MIBEVIA.Converters;

namespace MIBEVIA.Schemes
{
    using Common;
    using Common.Stateful;
    using System.Xml.Linq;
    using System.Reflection;
    using Data.Services;
    using Common.Collections;

    /// <summary>
    /// States run Initial, then SchemeReading, then Ready. A loading error moves to Failed, and
    /// shutdown moves to Final. A credential miss in Ready sends the manager back to SchemeReading
    /// once, so the service directories are fetched again.
    /// </summary>
    public class SchemeManager : StatefulObject, ISchemeManager
    {
        /// <summary>
        /// Namespace of every element read or written through the prefix u, and of the registration
        /// request and response roots. ParseServiceRegistrationResponse rejects a response root in
        /// any other namespace.
        /// </summary>
        public const string NamespaceURI = "urn:mibevia.net:scheme";

        /// <summary>
        /// Each read returns a list copied under the lock, so enumerating it is unaffected by
        /// credentials registered afterwards.
        /// </summary>
        public IEnumerable<ICredential> Credentials => GetCredentials();

        /// <summary>
        /// Throws before anything else is set up if the URI is null or not absolute.
        /// </summary>
        public SchemeManager(string schemeuri)
        {
            SchemeURI = ValidateURI(schemeuri);
            _readywaiters = new WaitableEventQueue<WaitableEvent>();
            // Byte arrays compare by reference by default, so the supplied comparer is what
            // decides whether two key identifiers are the same key.
            _servicecredentials = new Dictionary<byte[], ICredential>(new ByteArrayComparer());
            // Endpoints from every load, including reloads, accumulate here; no code in this class
            // removes one.
            _networkendpoints = new OrderedSet<string>();
            AddHandler<ManifestLoadedEvent>(ProcessManifestLoaded);
            AddHandler<LookupCredentialEvent>(ProcessLookupCredential);
            AddHandler<ServiceCredentialEvent>(ProcessServiceCredential);
            AddHandler<SetNetworkEndpointsEvent>(ProcessSetNetworkEndpoints);
            // Both reads go through ProcessGet, which starts the first load and defers the read
            // until Ready.
            AddHandler<GetNetworkEndpointsEvent>(e => ProcessGet(e, ReadEndpoints));
            AddHandler<GetManifestEvent>(e => ProcessGet(e, ReadManifest));
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxSchemeManagerVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxSchemeManagerEventsTraceFlag));
        public string SchemeURI { get; }
        private ISchemeManifest _manifest;
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        private readonly Dictionary<byte[], ICredential> _servicecredentials;
        private readonly OrderedSet<string> _networkendpoints;

        private string ValidateURI(string schemeuri)
        {
            if(schemeuri == null)
            {
                throw new ArgumentNullException(nameof(schemeuri));
            }
            if(!Uri.TryCreate(schemeuri, UriKind.Absolute, out var uri))
            {
                throw new ArgumentException("E5097-03: scheme URI was not accepted.");
            }

            return uri.ToString();
        }

        private HttpClientHandler CreateClientHandler()
        {
            var handler = new HttpClientHandler();
            return handler;
        }

        /// <summary>
        /// Entering SchemeReading starts LoadManifest without waiting for it; the result returns
        /// later as a ManifestLoadedEvent or an ErrorEvent. Entering Ready puts every parked
        /// request back on the event queue, where it is handled again in its Ready branch. Failed
        /// and Final complete the parked requests with an exception instead.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (State is SchemeReading)
            {
                LoadManifest();
            }
            else if (State is Ready)
            {
                _readywaiters.Requeue(e => QueueEvent(e));
            }
            else if (State is Failed failed)
            {
                _readywaiters.Complete(failed.Error);
            }
            else if (State is Final final)
            {
                _readywaiters.Complete(new ObjectDisposedException(nameof(SchemeManager)));
            }
        }

        /// <summary>
        /// The first request seen in Initial starts loading. While loading, the request is parked;
        /// when Enqueue returns true it is not completed here but finished later. In Ready the
        /// handler fills the result. In any other state, including Failed, the request fails at
        /// once with InvalidOperationException.
        /// </summary>
        private void ProcessGet<E>(E e, Action<E> handler) where E : WaitableEvent
        {
            var fail = false;
            Exception error = null;
            try
            {
                if (State is Initial)
                    SetState(new SchemeReading());
                if (State is SchemeReading)
                {
                    fail = _readywaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    handler(e);
                }
                else
                {
                    throw new InvalidOperationException($"E5063-07: scheme unavailable in state [{State}].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }
            if (!fail)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// A miss in Ready is retried once. The event is flagged, the manager re-enters
        /// SchemeReading so manifest and directories are downloaded again, and the event waits for
        /// Ready. A second miss throws. Example: key K absent, so a reload runs; if K is now listed
        /// it is found on requeue, otherwise an ApplicationException completes the lookup.
        /// </summary>
        private void ProcessLookupCredential(LookupCredentialEvent e)
        {
            var fail = false;
            Exception error = null;
            try
            {
                if (State is Initial)
                    SetState(new SchemeReading());
                if (State is SchemeReading)
                {
                    fail = _readywaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    if(TryLookupCredential(e.Parameters, out var credential))
                    {
                        Trace(Verbose, $"M5064-15: lookup found key {e.Parameters.To20String()} ==> {credential.DisplayName}");
                        e.Result = credential;
                    }
                    else if (!e.IsRetry)
                    {
                        e.IsRetry = true;
                        SetState(new SchemeReading());
                        fail = _readywaiters.Enqueue(e);
                    }
                    else
                    {
                        throw new ApplicationException($"E5063-23: key-identifier {e.Parameters.To20String()} does not correspond to a registered certificate.");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"E5063-07: credential lookup not possible in state [{State}].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }
            if (!fail)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// A certificate with an identifier already present replaces the stored one. Entries are
        /// not removed here, so a reload only adds or overwrites.
        /// </summary>
        private void ProcessServiceCredential(ServiceCredentialEvent e)
        {
            var cred = e.Credential;
            var keyid = cred.KeyIdentifier;
            lock (_servicecredentials)
            {
                _servicecredentials[keyid] = cred;
            }
            Trace(Verbose, $"M5063-10: service identity {cred.DisplayName.Quote()} ({keyid.To20String()}) registered.");
        }

        private void ProcessSetNetworkEndpoints(SetNetworkEndpointsEvent e)
        {
            lock (_networkendpoints)
            {
                _networkendpoints.AddRange(e.URIs);
            }
        }

        /// <summary>
        /// The manifest is stored before entering Ready because entering Ready replays parked
        /// ReadManifest requests, which read _manifest. Outside SchemeReading the event is only
        /// reported.
        /// </summary>
        private void ProcessManifestLoaded(ManifestLoadedEvent e)
        {
            if (State is SchemeReading)
            {
                _manifest = e.Manifest;
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Any state other than Failed moves to Failed, which completes the parked requests with
        /// this error. Requests arriving afterwards fail in ProcessGet or ProcessLookupCredential.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (!(State is Failed))
            {
                SetState(new Failed(e.Error));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        public Task<ISchemeManifest> GetManifest()
        {
            return QueueEvent(new GetManifestEvent()).Task;
        }

        public Task<ICredential> LookupCredential(byte[] keyid)
        {
            return QueueEvent(new LookupCredentialEvent(keyid)).Task;
        }

        public async Task<ServiceRegistrationResponse> RegisterService(ICredential credential, ServiceKind kind)
        {
            var uri = new Uri(SchemeURI);
            uri = new Uri(uri, "ServiceRegistration.ashx");
            var document = ServiceRegistrationHelper.CreateServiceRegistrationRequest(credential, kind);
            try
            {
                using (var handler = CreateClientHandler())
                using (var client = new HttpClient(handler))
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    request.Content = new XmlContent(document);
                    Trace(true, LogSeverity.network, "M5081-22: service registration request:", document.OuterXml);
                    var response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        var message = await response.Content.ReadAsStringAsync();
                        message = message ?? "E5081-21: no error indication.";
                        throw new ApplicationException(message);
                    }
                    using (var content = await response.Content.ReadAsStreamAsync())
                    {
                        document = new XmlDocument();
                        document.Load(content);
                        Trace(true, LogSeverity.network, "M5081-22: service registration response:", document.OuterXml);
                        return ServiceRegistrationHelper.ParseServiceRegistrationResponse(document);
                    }
                }
            }
            catch(Exception x)
            {
                throw new ServiceRegistrationException($"E5049-19: VX service registration failed at {uri.ToString().Quote()}.", x);
            }

        }

        /// <summary>
        /// Writes the same request XML that RegisterService would send to a file in the current
        /// working directory, named from the key identifier, and completes synchronously.
        /// </summary>
        public Task RegisterServiceLocal(ICredential credential, ServiceKind kind)
        {
            var path = $"vx-qsr-{credential.KeyIdentifier.To7String()}.xml";
            var document = ServiceRegistrationHelper.CreateServiceRegistrationRequest(credential, kind);
            document.Save(path);
            Trace(Verbose, $"U5063-06: VX service registration request written to {path.Quote()}.");
            return Task.FromResult(0);
        }

        /// <summary>
        /// Awaits GetManifest, so it starts loading if needed and fails whenever GetManifest fails.
        /// </summary>
        public async Task<bool> IsBailmentAccount(byte[] accountidentifier)
        {
            var manifest = await GetManifest();
            return manifest.IsBailmentAccount(accountidentifier);
        }

        public Task<string[]> GetEndpoints()
        {
            return QueueEvent(new GetNetworkEndpointsEvent()).Task;
        }

        /// <summary>
        /// Reads under the same lock that ProcessServiceCredential writes under.
        /// </summary>
        private bool TryLookupCredential(byte[] keyid, out ICredential result)
        {
            lock (_servicecredentials)
            {
                _servicecredentials.TryGetValue(keyid, out result);
            }
            return result != null;
        }

        /// <summary>
        /// Runs as async void, so no caller can observe its exceptions; every failure is turned
        /// into an ErrorEvent here. Directories are fetched one after another. A retrieval failure
        /// fails the whole load, while a directory that downloads but cannot be parsed only
        /// produces a warning in LoadServiceDirectory. ManifestLoadedEvent is queued after the
        /// credential and endpoint events the directories produced.
        /// </summary>
        private async void LoadManifest()
        {
            try
            {
                Stream content;
                SchemeManifestDocument manifest;
                using (content = await GetHostDocument("manifest.xml"))
                {
                    manifest = new SchemeManifestDocument();
                    manifest.Load(content);
                }
                // Plain string equality against the normalized URI from ValidateURI. A manifest
                // value differing by a trailing slash or letter case in the host fails the load.
                if (manifest.SchemeURI != SchemeURI)
                {
                    throw new ApplicationException("E5063-09: VX scheme URI mismatch.");
                }
                foreach(var suri in manifest.GetServiceDirectories())
                {
                    using (content = await GetHostDocument(suri))
                    {
                        LoadServiceDirectory(content);
                    }
                }
                QueueEvent(new ManifestLoadedEvent(manifest));
            }
            catch(Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        /// <summary>
        /// Parses the directory with the same document class to reuse its namespace handling.
        /// Certificates that cannot be loaded are skipped by GetCredentials with their own warning.
        /// </summary>
        private void LoadServiceDirectory(Stream content)
        {
            try
            {
                var dir = new SchemeManifestDocument();
                dir.Load(content);
                foreach (var cred in dir.GetCredentials())
                {
                    QueueEvent(new ServiceCredentialEvent(cred));
                }
                // Queued even when the directory lists no endpoints, in which case nothing is
                // added.
                QueueEvent(new SetNetworkEndpointsEvent(dir.GetInnerTextsOf("u:NetworkEndpoint")));
            }
            catch(Exception x)
            {
                Warning(true, "W5063-10: service directory loading error:", x);
            }

        }

        /// <summary>
        /// Resolves relpath against the scheme URI, so it lands beside the last slash of that URI,
        /// and returns the response stream. HTTP error statuses and network failures become an
        /// ApplicationException naming the URI, which LoadManifest turns into the Failed state.
        /// </summary>
        private async Task<Stream> GetHostDocument(string relpath)
        {
            HttpClient client = null;
            HttpClientHandler handler = null;
            var uri = new Uri(SchemeURI);
            uri = new Uri(uri, relpath);
            try
            {
                handler = CreateClientHandler();
                client = new HttpClient(handler);
                Trace(Verbose, $"M5063-08: GET {uri?.ToString()} ...");
                var response = await client.GetAsync(uri);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsStreamAsync();
                return result;
            }
            catch (Exception x)
            {
                throw new ApplicationException($"E5075-12: scheme document {uri.ToString().Quote()} could not be retrived.", x);
            }
            finally
            {
                client?.Dispose();
                handler?.Dispose();
            }
        }

        private IEnumerable<ICredential> GetCredentials()
        {
            lock (_servicecredentials)
            {
                return _servicecredentials.Values.ToList();
            }
        }

        /// <summary>
        /// Hands out an array copy, so callers cannot alter the stored set.
        /// </summary>
        private void ReadEndpoints(GetNetworkEndpointsEvent e)
        {
            lock(_networkendpoints)
            {
                e.Result = _networkendpoints.ToArray();
            }
            e.Complete(null);
        }

        /// <summary>
        /// Reached only from ProcessGet in Ready, after ProcessManifestLoaded has stored the
        /// manifest.
        /// </summary>
        private void ReadManifest(GetManifestEvent e)
        {
            e.Result = _manifest;
            e.Complete(null);
        }

        private class SchemeReading : StatefulObject.StateBase
        {
        }

        private class Ready : StatefulObject.StateBase
        {
        }

        /// <summary>
        /// Carries the error that is passed to parked requests when this state is entered.
        /// </summary>
        private class Failed : StatefulObject.StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) { Error = error; }
        }

        private class GetManifestEvent : WaitableEventTaskBase<ISchemeManifest>
        {
        }

        private class ManifestLoadedEvent : EventBase
        {
            public SchemeManifestDocument Manifest { get; }
            public ManifestLoadedEvent(SchemeManifestDocument manifest) { Manifest = manifest; }
        }

        private class ServiceCredentialEvent : EventBase
        {
            public ICredential Credential { get; }
            public ServiceCredentialEvent(ICredential cred) { Credential = cred; }
        }

        private class SetNetworkEndpointsEvent : EventBase
        {
            public SetNetworkEndpointsEvent(IEnumerable<string> endpoints) { URIs = endpoints; }
            public IEnumerable<string> URIs { get; }
        }

        private class GetNetworkEndpointsEvent : WaitableEventTaskBase<string[]>
        {
        }

        private class LookupCredentialEvent : WaitableEventTaskBase<byte[], ICredential>
        {
            public LookupCredentialEvent(byte[] parameters) : base(parameters)
            {

            }
            /// <summary>
            /// Kept on the event across requeueing, which is what limits a lookup to a single
            /// reload.
            /// </summary>
            public bool IsRetry { get; set; } = false;
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) { Error = error; }
        }
            
        /// <summary>
        /// Serializes the document only when the request body is written, as UTF-8 with content
        /// type application/xml.
        /// </summary>
        public sealed class XmlContent : HttpContent
        {
            private readonly XmlDocument _document;
            private readonly XmlWriterSettings _settings;

            public XmlContent(XmlDocument document, XmlWriterSettings settings = null)
            {
                _document = document ?? throw new ArgumentNullException(nameof(document));
                // Async is on because XmlWriter accepts FlushAsync only when created with it;
                // settings passed by a caller need it as well.
                _settings = settings ?? new XmlWriterSettings
                {
                    Encoding = System.Text.Encoding.UTF8,
                    Async = true,
                };
                Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            }

            protected async override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (var writer = XmlWriter.Create(stream, _settings))
                {
                    _document.WriteTo(writer);
                    await writer.FlushAsync();
                }
            }

            /// <summary>
            /// No length is computed in advance, so none is supplied from here for the request
            /// headers.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }

        }

    }
    /// <summary>
    /// Holds a scheme manifest (root SchemeManifest), a service directory (root ServiceDirectory)
    /// or a registration response. Properties are read from direct children of the root in the
    /// scheme namespace, bound to the prefix u.
    /// </summary>
    public class SchemeManifestDocument : XmlDocument, ISchemeManifest
    {
        public string SchemeURI => ReadProperty(nameof(SchemeURI));
        public string CoinRepositoryURI => ReadProperty(nameof(CoinRepositoryURI));

        public XmlNamespaceManager NM { get; }

        public string NSURI => SchemeManager.NamespaceURI;

        public string CubeNetServiceName => ReadProperty(nameof(CubeNetServiceName));
        public string MinterGroupName => ReadProperty(nameof(MinterGroupName));

        public SchemeManifestDocument()
        {
            NM = new XmlNamespaceManager(NameTable);
            NM.AddNamespace("u", NSURI);
        }

        public string ReadProperty(string propname)
        {
            string result = null; 
            if(DocumentElement.SelectSingleNode("u:" + propname, NM) is XmlElement e)
            {
                result = e.InnerText;
            }
            result = NormalizeString(result);
            return result;
        }

        /// <summary>
        /// Requires a ServiceDirectory root, an X509Credential and a specified service kind, and
        /// throws otherwise. If a Certificate with the same KeyID exists it is left untouched and
        /// false is returned. Otherwise a Certificate element with identifying attributes and the
        /// base64 credential as text is appended and true is returned.
        /// </summary>
        public bool AddCredential(ICredential credential)
        {
            bool added = false;
            if (DocumentElement.LocalName != "ServiceDirectory")
            {
                throw new InvalidOperationException("E5063-18: not a service-directory.");
            }
            if (!(credential is X509Credential xc))
            {
                throw new ArgumentException("E5063-20: X.509 credential required.");
            }
            var certificate = SecurityConverter.GetCertificate(credential);
            if(credential.ServiceKind == ServiceKind.unspecified)
            {
                throw new ArgumentException($"E5087-07: service kind not specified ({certificate.Subject}).");
            }
            var keyid = credential.KeyIdentifier.To20String();
            var xpath = $"u:Certificate[@KeyID={keyid.Quote()}]";
            if (!(DocumentElement.SelectSingleNode(xpath, NM) is XmlElement e))
            {
                e = CreateElement("Certificate", NSURI);
                e.SetAttribute("KeyID", credential.KeyIdentifier.To20String());
                e.SetAttribute("DisplayName", credential.DisplayName);
                e.SetAttribute("CertHash", certificate.GetCertHashString());
                e.SetAttribute("ServiceKind", credential.ServiceKind.ToString());
                e.InnerText = $"\n{credential.ToBase64()}\n";
                DocumentElement.AppendChild(e);
                added = true;
            }
            return added;
        }

        /// <summary>
        /// Null counts as empty. An exception from AddCredential stops the loop, leaving earlier
        /// additions in place.
        /// </summary>
        public void AddCredentials(IEnumerable<ICredential> credentials)
        {
            if (credentials != null)
            {
                foreach (var credential in credentials)
                {
                    AddCredential(credential);
                }
            }
        }

        /// <summary>
        /// An endpoint is skipped when an existing NetworkEndpoint's text, with whitespace
        /// normalized, already equals it. A null sequence adds nothing.
        /// </summary>
        public void AddNetworkEndpoints(IEnumerable<string> endpoints)
        {
            if (DocumentElement.LocalName != "ServiceDirectory")
            {
                throw new InvalidOperationException("E5063-18: not a service-directory.");
            }

            foreach (var endpoint in endpoints ?? Enumerable.Empty<string>())
            {
                var xpath = $"u:NetworkEndpoint[normalize-space(text())={endpoint.Quote()}]";
                if (!(DocumentElement.SelectSingleNode(xpath, NM) is XmlElement e))
                {
                    e = CreateElement("NetworkEndpoint", NSURI);
                    e.InnerText = endpoint;
                    DocumentElement.AppendChild(e);
                }
            }
        }

        /// <summary>
        /// Appends the document element, so it must run on a document that has none yet;
        /// XmlDocument rejects a second root.
        /// </summary>
        public void BuildServiceResponse(ServiceDisposition disposition, DateTime expires)
        {
            var e = CreateElement("ServiceRegistrationResponse", NSURI);
            e.SetAttribute("Disposition", disposition.ToString());
            e.SetAttribute("ExpirationTime", expires.ToString("O"));
            AppendChild(e);
        }

        /// <summary>
        /// Expiration is seven days after creation, both written in round-trip ISO 8601 form. It
        /// must run on an empty document, and AddCredential and AddNetworkEndpoints need the root
        /// it creates.
        /// </summary>
        public void BuildServiceDirectory()
        {
            var now = DateTime.UtcNow;
            var e = CreateElement("ServiceDirectory", NSURI);
            e.SetAttribute("CreationTime", now.ToString("O"));
            e.SetAttribute("ExpirationTime", now.AddDays(7).ToString("O"));
            AppendChild(e);
        }

        /// <summary>
        /// Lazy: each Certificate text is decoded only when enumerated. One that fails to load is
        /// logged as a warning and skipped, so a bad entry does not stop the rest.
        /// </summary>
        public IEnumerable<ICredential> GetCredentials()
        {
            foreach (var certtext in GetInnerTextsOf("u:Certificate"))
            {
                ICredential cred;
                try
                {
                    cred = X509Credential.LoadCredential(certtext);
                }
                catch (Exception x)
                {
                    Log.CreateWarning().WithHeader("W5084-01: service directory certificate not be loaded:").WithExceptionData(x).Submit();
                    continue;
                }
                yield return cred;
            }
        }

        /// <summary>
        /// Trims each selected element's text and drops blank ones, so callers never receive null
        /// or padded values. Selected nodes are cast to XmlElement, so xpath has to select
        /// elements.
        /// </summary>
        public IEnumerable<string> GetInnerTextsOf(string xpath)
        {
            foreach (XmlElement e in DocumentElement.SelectNodes(xpath, NM))
            {
                var st = e.InnerText;
                var url = NormalizeString(st);
                if (url != null)
                {
                    yield return url;
                }
            }
        }

        public IEnumerable<string> GetServiceDirectories()
        {
            return GetInnerTextsOf("u:ServiceDirectory");
        }

        public IEnumerable<string> GetSupportedUnits()
        {
            return GetInnerTextsOf("u:UnitSupported");
        }

        /// <summary>
        /// Matches the identifier's hex text against the ID attribute of a BailmentAccount directly
        /// under a SchemeManifest root. A document with any other root never matches.
        /// </summary>
        public bool IsBailmentAccount(byte[] accountidentifier)
        {
            var hex = accountidentifier.ToHex(0, int.MaxValue);
            var xpath = $"/u:SchemeManifest/u:BailmentAccount[@ID={hex.Quote()}]";
            return SelectSingleNode(xpath, NM) != null;
        }

        private string NormalizeString(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

    }

    public static class ServiceRegistrationHelper
    {

        /// <summary>
        /// Fills a request with the credential, the kind and this machine's name, then serializes
        /// it with the overload below.
        /// </summary>
        public static XmlDocument CreateServiceRegistrationRequest(ICredential credential, ServiceKind kind)
        {
            var request = new ServiceRegistrationRequest();
            request.Credential = credential.ToBase64();
            request.Kind = kind;
            request.MachineName = Environment.MachineName;
            // A process with no managed entry (a service hosted by a test runner) names the assembly of this code.
            request.ProgramAssemblyName = (Assembly.GetEntryAssembly() ?? typeof(ServiceRegistrationHelper).Assembly).GetName().FullName;
            return CreateServiceRegistrationRequest(credential, request);
        }

        /// <summary>
        /// Writes a ServiceRegistrationRequest root with a Kind attribute, a MachineName attribute
        /// when one is set, and one Certificate child holding the credential in base64.
        /// </summary>
        public static XmlDocument CreateServiceRegistrationRequest(ICredential credential, ServiceRegistrationRequest request)
        {
            var dom = new XmlDocument();
            var root = dom.CreateElement("ServiceRegistrationRequest", SchemeManager.NamespaceURI);
            root.SetAttribute("Kind", request.Kind.ToString());
            if (request.MachineName != null)
            {
                root.SetAttribute("MachineName", request.MachineName);
            }
            dom.AppendChild(root);
            var credentialelem = dom.CreateElement("Certificate", SchemeManager.NamespaceURI);
            credentialelem.InnerText = credential.ToBase64();
            root.AppendChild(credentialelem);
            return dom;
        }

        /// <summary>
        /// Does not throw for a bad reply. A missing or wrong root, or an unparsable Disposition or
        /// ExpirationTime, yields Disposition Unknown with the exception in Error. Callers must
        /// check Error rather than rely on an exception.
        /// </summary>
        public static ServiceRegistrationResponse ParseServiceRegistrationResponse(XmlDocument dom)
        {
            var result = new ServiceRegistrationResponse();
            try
            {
                var root = dom.DocumentElement;
                if (root == null || root.NamespaceURI != MIBEVIA.Schemes.SchemeManager.NamespaceURI || root.LocalName != "ServiceRegistrationResponse")
                {
                    throw new ApplicationException("E5085-20: VXSR response invalid.");
                }
                if (Enum.TryParse<ServiceDisposition>(root.GetAttribute("Disposition"), out var disposition))
                {
                    result.Disposition = disposition;
                }
                else
                {
                    throw new ApplicationException("E5085-16: VXSR response bad disposition.");
                }
                if (DateTime.TryParse(root.GetAttribute("ExpirationTime"), out var expiration))
                {
                    result.ExpirationTime = expiration;
                }
                else
                {
                    throw new ApplicationException("E5085-21: VXSR response bad expiration time.");
                }
            }
            catch(Exception x)
            {
                result.Disposition = ServiceDisposition.Unknown;
                result.Error = x;
            }
            return result;
        }
    }
}
