using DORLERIA.Security;
using DORLERIA.Security.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using Communication.Server.HTTP;
using Communication.Server.HTTP.Data;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;


namespace DRATAVEL.Network
{
    /// <summary>
    /// <para>
    /// This implements an HTTP server built on the HttpServerMif base, and an
    /// HTTP request handler.  The server starts a listener to handle connection
    /// requests.
    /// </para>
    /// </summary>
    public class DRATAVELWebServer : HttpServerMif
    {
        #region Construction

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DRATAVELWebServer()
        {
            Label      = "DRATAVELWebServer";
            // Listens on the loopback address only by default, so the server is reachable from the
            // local machine alone unless Address is changed.
            Address    = IPAddress.Parse("127.0.0.1");
            Port       = 10017;

            // Each dependency is built on first use, not here, so setters for the properties they
            // read (LocalCacheDirectory, ConnectionString, Security, SecuritySource) only take
            // effect if called before the first read of Dispatcher, Handler, CCM or Security.
            _dispatcher = new Lazy<IWebDispatcher>(ValidateDispatcher);
            _handler    = new Lazy<DRATAVELWebHandler>(ValidateWebHandler);
            _protection = new Lazy<PfxProtectionService>(ValidateProtection);
            _ccm        = new Lazy<IClientCertificateManager>(ValidateClientCertificateManager);
            _security   = new Lazy<ISecurityContext>(ValidateSecurity);
            _supervisornames = new HashSet<string>();
        }

        /// <summary>
        /// Default string shows the name of the affiliated class.
        /// </summary>
        /// <returns>String type name.</returns>
        public override string ToString()
        {
            return GetType().Name;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// URL to retrieve media from the non-active location
        /// if the active copy is offline.
        /// </summary>
        public string ActiveBackupMediaURL
        {
            get;
            set;
        }

        /// <summary>
        /// Configured connection string to the database server.  This can be
        /// standard SQL Server connection or an ADO connection.
        /// </summary>
        public string ConnectionString
        {
            get;
            set;
        }

        /// <summary>
        /// An object to manage the internal state of client certificate validation.
        /// </summary>
        public IClientCertificateManager CCM
        {
            get => _ccm.Value;
        }

        /// <summary>
        /// The request handing portion of the repository.  The handler uses a dispatcher
        /// to make requests.
        /// </summary>
        public IWebDispatcher Dispatcher
        {
            get => _dispatcher.Value;
        }

        /// <summary>
        /// The local (non-shared) copy of the XSLT style sheet directory.
        /// </summary>
        public string LocalCacheDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// The local (non-shared) copy of the repository web application directory
        /// that is part of the repository software.
        /// </summary>
        public string LocalWebApplicationDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// An object that handles all of the HTTP requests both namespaces.
        /// </summary>
        internal DRATAVELWebHandler Handler
        {
            get => _handler.Value;
        }

        /// <summary>
        /// The name of the CUBE repository server to use for the server certificate
        /// and the [ServerUcn] table name for repository access.
        /// </summary>
        public string PfxFileName
        {
            get;
            set;
        }

        /// <summary>
        /// The local machine (non-shared) copy of the repository PFX file.  The repository
        /// can have a server certificate, a default message signing certificate, or neither.
        /// </summary>
        public string PfxDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// The password used to open the PFX file.
        /// </summary>
        public object PfxPassword
        {
            get;
            set;
        }

        /// <summary>
        /// This is used to access the local machine certificate store to find
        /// an authentication certificate object.  This is essentially a password
        /// object and a lookup key for the decryption key store.
        /// </summary>
        public string X509CommonName
        {
            get;
            set;
        }

        /// <summary>
        /// This is used to store a matching certificate in the local machine certificate
        /// store to find an authentication certificate object.  This essentially provides
        /// an exact match when there are collisions in the decryption key store over the
        /// common name.
        /// </summary>
        public string X509CertHash
        {
            get;
            set;
        }

        /// <summary>
        /// Protection service used to decrypt PKI certificates and encrypt/decrypt
        /// values internally.
        /// </summary>
        public PfxProtectionService Protection
        {
            get => _protection.Value;
        }

        /// <summary>
        /// The list of allow server identified hosts to allow CUBE services..
        /// </summary>
        public string[] RepositoryServices
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the security context object that may be used by the repository
        /// to open the database, secure a media store, or be the default signer
        /// for a PKCS #7 secure envelope.  This may be null if the repository
        /// did not specify security configuration in its ini file.  In either
        /// case the server will operate in anonymous access mode.
        /// </summary>
        public ISecurityContext Security
        {
            get => _security.Value;
            set => SetSecurity(value);
        }

        /// <summary>
        /// A communication agreement that supplies credentials for an SSL/TLS server secure
        /// connection.
        /// </summary>
        public HostCertificateSource SecuritySource
        {
            get;
            set;
        }

        /// <summary>
        /// A semi-colon format list of server names for supervisory writers.
        /// </summary>
        public string SupervisorNames
        {
            // Reads back the accumulated set joined with semicolons, which SetSupervisorNames
            // accepts as input.
            get => _supervisornames.ToSeparatorList(";");
            set => SetSupervisorNames(value);
        }

        #endregion

        #region Protected properties

        /// <summary>
        /// Flag set based on repository trace level to control initialization tracing.
        /// </summary>
        protected bool ShowValidation
        {
            get
            {
                return Verbose;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Validates the protection service.
        /// </summary>
        private PfxProtectionService ValidateProtection()
        {
            PfxProtectionService service;

            service = new PfxProtectionService();
            return service;
        }

        /// <summary>
        /// Validates the web handler.
        /// </summary>
        private DRATAVELWebHandler ValidateWebHandler()
        {
            DRATAVELWebHandler handler;

            handler = new DRATAVELWebHandler(Dispatcher);
            return handler;
        }

        /// <summary>
        /// Validates the dispatcher.
        /// </summary>
        private IWebDispatcher ValidateDispatcher()
        {
            DRATAVELWebDispatcher dispatcher;

            // Creating the dispatcher installs the server certificate first, which reads Security
            // and so fixes the security context before the dispatcher is handed that same context
            // through WithSecurity.
            InstallServerCertificate();
            dispatcher = new DRATAVELWebDispatcher()
                .WithLocalCacheDirectory(LocalCacheDirectory)
                .WithConnectionString(ConnectionString)
                .WithRepositoryLocation(Location)
                .WithSecurity(Security);
            dispatcher.Server = this;
            dispatcher.Configuration.LocalWebApplicationDirectory = LocalWebApplicationDirectory;
            dispatcher.Configuration.ActiveBackupMediaURL = ActiveBackupMediaURL;
            return dispatcher;
        }

        /// <summary>
        /// Validates the security.
        /// </summary>
        private ISecurityContext ValidateSecurity()
        {
            ISecurityContext context;
            HostCertificateSource source;
            string task;
            CredentialParameters parameters;
            object secrets;

            secrets = null;
            task = null;
            context = null;

            try
            {
                // Sources are tried in a fixed order: an explicitly given context, then
                // SecuritySource, then a machine store lookup by common name; the first one
                // present wins even if it later fails to open.
                if (_givensecurity != null)
                {
                    //
                    // If the client explicitly provided a server certificate then
                    // we use it first.
                    //
                    task = "opening given security [" + _givensecurity?.ToString() + "]";
                    context = _givensecurity;
                }
                else
                if ((source = SecuritySource) != null)
                {
                    // The source is kept so it can be attached to the error log if opening the
                    // credential throws.
                    secrets = source;
                    context = HostCertificateLoader
                        .OpenCredential(source);
                }
                else
                if (X509CommonName != null)
                {
                    //
                    // Otherwise we check to see if we have  an X.509 distinguished name
                    // to use to read a credential certificate from the local machine
                    // certificate store.  If we have that we try to use it first. This
                    // is a local password object and lookup key to find the private half
                    // of a client certificate in the decryption key store.
                    //
                    task = "opening certificate " + X509CommonName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate);
                    parameters = new CredentialParameters()
                    {
                        UseStore        = true,
                        UseMachineStore = true,
                        Name            = X509CommonName,
                        CertHash        = X509CertHash
                    };
                    // The parameters are kept so they can be attached to the error log if the
                    // store lookup throws.
                    secrets = parameters;
                    context = Protection.OpenCredential(parameters);
                }
                else
                {
                    task = "no security";
                    context = null;
                }
                // A missing context is not an error: the server logs a warning and runs without a
                // repository credential.
                if (context == null)
                {
                    Warning("W4508-09: CUBE server security was not configured, run anyway.");
                }
                if (context != null)
                {
                    Trace(Verbose || ShowValidation, "M4508-10: using repository credential " +
                        context.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " [" + context?.ToString() + "]", 
                            context.ToDebugString());
                }
            }
            catch (Exception e)
            {
                // The message gets the E4579-13 prefix and task wording only when a task had been
                // named; the SecuritySource branch sets no task, so its failures carry the bare
                // exception message.
                task = (task != null ? "E4579-13: " + task + " failed: " : "") + e.Message;
                Log.CreateError()
                    .WithHeader(task)
                        .WithFormattedData(secrets)
                            .WithExceptionData(e)
                                .Submit();
                // Because the failure is rethrown from the lazy factory, Lazy caches the exception
                // and every later read of Security throws it again instead of retrying.
                throw new ApplicationException(task, e);
            }

            return context;
        }

        /// <summary>
        /// Validates the client security manager.
        /// </summary>
        private IClientCertificateManager ValidateClientCertificateManager()
        {
            ClientCertificateManager ccm;

            ccm = new ClientCertificateManager()
                {
                    Database   = Dispatcher.GetDatabaseAccessor(null),
                    Protection = Protection
                };
            Trace(ShowValidation, "M4687-03: using [" + ccm + "].");
            return ccm;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Provides the source for the server identification certificate.
        /// </summary>
        /// <param name="source">A data structure for TLS credentials.</param>
        public void SetCertificateSource(HostCertificateSource source)
        {
            SecuritySource = source;
        }

        /// <summary>
        /// Sets the supervisor access to the enumeration.
        /// </summary>
        /// <param name="names">List of host names to grant access.</param>
        public void SetSupervisorAccess(IEnumerable<string> names)
        {
            Dispatcher.SetSupervisorAccess(names);
        }

        /// <summary>
        /// Sets the supervisor names.
        /// </summary>
        /// <param name="argument">The host name argument.</param>
        public void SetSupervisorNames(string argument)
        {
            string[] names;

            // Names may be separated by semicolons, commas or spaces in any mix; empty entries are
            // dropped. For example "a; b,,c" yields three names: a, b and c.
            names = argument.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                    .ToArray();
            // An empty or all-separator argument changes nothing and does not touch the
            // dispatcher.
            if (names.Any())
            {
                Trace(ShowValidation, "M4931-05: supervisor access granted to " +
                    names.Length + " names:", names.ToSeparatorList("\n"));

                // Names are only ever added; assigning SupervisorNames again extends the set
                // rather than replacing it, and duplicates collapse in the HashSet.
                _supervisornames.UnionWith(names);
                // Passing names to the dispatcher creates it if it does not yet exist, so setting
                // supervisor names fixes the security context at that moment.
                SetSupervisorAccess(names);
            }
        }

        /// <summary>
        /// Overrides the base implementation for service component cleanup.  This component
        /// uses the base service component disposal and then disposes the dispatcher
        /// if it was created and is disposable.
        /// </summary>
        /// <param name="disposing">True if in a disposable state.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The dispatcher is disposed only if it was ever created; checking IsValueCreated
            // first avoids building a dispatcher, and installing a certificate, just to dispose
            // it.
            if (_dispatcher.IsValueCreated &&
                _dispatcher.Value as IDisposable != null)
            {
                (_dispatcher.Value as IDisposable).Dispose();
            }
        }

        /// <summary>
        /// Overrides the base implementation for startup actions that should
        /// only be run once and before the handler is configured to run.  This
        /// initializes the http request handler.
        /// </summary>
        protected override void OnBeforeStart()
        {
            // The certificate must be in place before the base class starts listening; the call
            // does nothing further if a server certificate was already set.
            InstallServerCertificate();
            Dispatcher.Initialize();
            // The single handler is mapped at the root path, so it receives every request path.
            AddHandlerMapping("/", Handler);
            // The base start logic runs last, after the dispatcher is initialized and the handler
            // is mapped.
            base.OnBeforeStart();
        }

        /// <summary>
        /// Overrides the base implementation for startup actions that should happen
        /// after the http server has been started to listen for network connections.
        /// </summary>
        protected override void OnAfterStart()
        {
            base.OnAfterStart();
            Trace(true, "M4403-14: CUBE server " + Location + " started.");
        }

        /// <summary>
        /// This is the server certificate validation callout.  It is called with information
        /// on the HTTP request and an X.509 certificate.  It inspects the certificate and 
        /// authorizes the user for further processing, or returns an HTTP status code 
        /// indicating it is not authorized.
        /// </summary>
        /// <param name="p">A data structure for certificate validation.</param>
        /// <returns>Server response status..</returns>
        protected override CertificateValidationResult OnValidateClientCertificate(CertificateValidationParameters p)
        {
            CertificateValidationResult result;

            // Reading CCM builds the manager on first use, which also requires the dispatcher's
            // database accessor.
            if (CCM != null)
            {
                result = CCM.ValidateCertificate(p);
            }
            else
            {
                Warning(true, "W4687-02: CUBE repository CCM unavailable, certificate rejected.");
                // A null result is what is returned when no manager is available; the warning
                // states the certificate is rejected.
                result = null;
            }
            return result;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Sets the security.
        /// </summary>
        /// <param name="value">The security object.</param>
        /// <exception cref="System.InvalidOperationException">
        /// E4508-11: security was already created.
        /// </exception>
        private void SetSecurity(ISecurityContext value)
        {
            // Once the lazy context has been built the choice is final, so a late assignment is
            // refused rather than silently ignored.
            if (_security.IsValueCreated)
            {
                throw new InvalidOperationException("E4508-11: security was already created.");
            }
            // The given context is only stored here; ValidateSecurity picks it up on first read of
            // Security, ahead of SecuritySource and X509CommonName.
            _givensecurity = value;
        }

        /// <summary>
        /// Installs the server certificate into the HTTP server for TLS connections.  This examines
        /// the credentials describes by security, if any, and extracts the server certificate
        /// if one is already installed.
        /// </summary>
        private void InstallServerCertificate()
        {
            X509Certificate2 certificate;

            // An explicitly set ServerCertificate always takes precedence; the security context is
            // used only when none is set.
            if (ServerCertificate == null && Security != null)
            {
                // The false argument is passed through unchanged to GetX509Certificate2; a null
                // result leaves the server without a certificate and only logs a warning.
                if ((certificate = Security.GetX509Certificate2(false)) != null)
                {
                    ServerCertificate = certificate;
                }
                else
                {
                    Warning("W4365-17: unable to use [" + Security?.ToString() + "] as a server certificate.");
                }
            }
            // ServerCertificate may hold a plain X509Certificate; only an X509Certificate2 is
            // traced, since the trace needs the subject and thumbprint.
            if ((certificate = ServerCertificate as X509Certificate2) != null)
            {
                Trace(Verbose || ShowValidation, 
                    "M4508-11: using http server certificate " + 
                    certificate.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " (" + 
                    certificate.GetCertHashString() + "):");
            }
        }

        #endregion

        #region private Fields

        /// <summary>
        /// Local storage for the dispatcher
        /// </summary>
        private readonly Lazy<IWebDispatcher> _dispatcher;

        /// <summary>
        /// Local storage for the web handler
        /// </summary>
        private readonly Lazy<DRATAVELWebHandler> _handler;

        /// <summary>
        /// Protection service used to decrypt PKI certificates and encrypt/decrypt
        /// values internally.
        /// </summary>
        private readonly Lazy<PfxProtectionService> _protection;

        /// <summary>
        /// Local storage for the client certificate manager object.
        /// </summary>
        private readonly Lazy<IClientCertificateManager> _ccm;

        /// <summary>
        /// Local storage for the security object.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;

        /// <summary>
        /// Local storage for the supervisor name list.
        /// </summary>
        private readonly HashSet<string> _supervisornames;

        /// <summary>
        /// Local storage for an externally provided security object.
        /// </summary>
        private ISecurityContext _givensecurity;

        #endregion
    }
}
