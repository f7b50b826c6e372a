/*
 * Holds a repository driver's location, parameters and security context, and builds the CUBE
 * client and the attachment signer from them only when they are first used. The constructor gives
 * each instance a distinct ID, rejects null parameters or location, and sets up those deferred
 * evaluators. InvalidateClient replaces the client evaluator, so the next Client access builds a
 * new client. The driver passes itself to the client factory and hands out access tokens on
 * request, which are acquired with the security context's certificate; acquisition failures
 * surface as RepositoryConnectException. Trace and warning helpers write log entries headed by the
 * driver's ToString, and signature helpers compute and verify attachment signatures and derive
 * signer references.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Security.Context;
using DRATAVEL;
using DORLERIA.Converters;
using DORLERIA.Exceptions;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DRATAVEL.Security;

namespace DORLERIA.Drivers.CUBE.Abstract
{
    /// <summary>
    /// Base repository driver.
    /// </summary>
    public abstract class CubeDriverBase : IServiceProvider, IAccessTokenFactory
    {
        /// <summary>
        /// Default protocol selection: use web sockets.
        /// </summary>
        public static bool UseWebSocketDefault = true;

        /// <summary>
        /// Evaluated client for this driver.  This is the driver client.
        /// </summary>
        internal ICUBE4365Client Client => _client.Value;
        /// <summary>
        /// Not readonly, because InvalidateClient swaps in a fresh deferred evaluator so that the
        /// next Client access runs ValidateClient again.
        /// </summary>
        Lazy<ICUBE4365Client> _client;

        /// <summary>
        /// Readonly and evaluated once: the security context, taken from Parameters, is fixed for
        /// the lifetime of the driver.
        /// </summary>
        readonly Lazy<ISecurityContext> _security;
        readonly Lazy<IAttachmentSigner> _signer;
        /// <summary>
        /// Replaced together with _client in InvalidateClient.
        /// </summary>
        Lazy<Task<string>> _token;

        /// <summary>
        /// Unique object ID.
        /// </summary>
        internal int ID { get; }
        /// <summary>
        /// Counter shared by every driver instance; the first driver constructed gets ID 1, the
        /// next gets 2, and so on.
        /// </summary>
        static int _seed;

        /// <summary>
        /// The repository location URI.
        /// </summary>
        public string Location { get; }

        /// <summary>
        /// Driver identification and optional settings.
        /// </summary>
        internal RepositoryDriverParameters Parameters { get; }

        /// <summary>
        /// Security Context.
        /// </summary>
        public ISecurityContext Security => _security.Value;

        /// <summary>
        /// Security user name.
        /// </summary>
        public string UserName => Security?.UserName ?? "anonymous";

        /// <summary>
        /// Use web sockets.
        /// </summary>
        protected virtual bool UseWebSocket => UseWebSocketDefault;


        /// <summary>
        /// Construct a repository driver instance.
        /// </summary>
        /// <param name="parameters">Driver identification and settings.</param>
        public CubeDriverBase(RepositoryDriverParameters parameters)
        {
            // Interlocked keeps IDs distinct even when drivers are constructed concurrently on
            // several threads.
            ID = Interlocked.Increment(ref _seed);
            Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            // A null location throws with the parameter name "Location", not "parameters".
            Location = parameters.Location ?? throw new ArgumentNullException(nameof(Location));

            // Neither evaluator runs here; Security and the signer are resolved on first access.
            _security = new Lazy<ISecurityContext>(ValidateSecurity);
            _signer = new Lazy<IAttachmentSigner>(ValidateSigner);
            // Creates the initial client and token evaluators, using the same path as a later
            // invalidation.
            InvalidateClient();
        }

        /// <summary>
        /// Verbose is on if either the driver I/O trace flag or this class's trace flag is enabled;
        /// ShowWarnings is also on when only the warnings flag is enabled.
        /// </summary>
        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIACubeDriverIOTraceFlag)) || ClassTrace.IsTraceEnabled(typeof(CubeDriverBase));
        protected virtual bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAWarningsTraceFlag));


        /// <summary>
        /// Return the human readable definition of this object.
        /// </summary>
        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";


        #region Tracing
        /// <summary>
        /// Debug-severity shortcut; nothing is logged unless condition is true, although the caller
        /// has already built the message string.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition) { Trace(true, LogSeverity.debug, message, data); }
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // {0,-30} left-aligns the driver's ToString, such as TypeName(3), in a
                // 30-character field so that messages from different drivers line up.
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Always logs at warning severity when condition is true, independent of Verbose.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }
        #endregion


        /// <summary>
        /// Invalidate the client in order to re-evaluate the client and its tokens/headers.
        /// </summary>
        protected void InvalidateClient()
        {
            // Existing references to the old client are untouched; only later reads of Client see
            // the re-evaluated one.
            _client = new Lazy<ICUBE4365Client>(ValidateClient);
            _token = new Lazy<Task<string>>(ValidateToken);
        }

        /// <summary>
        /// May return null; then UserName reads "anonymous", ValidateToken returns a null token and
        /// no signer is built.
        /// </summary>
        ISecurityContext ValidateSecurity() => Parameters.Security;

        /// <summary>
        /// Each call runs ValidateToken directly, so every request for a token goes through
        /// AccessTokenManager.
        /// </summary>
        Task<string> IAccessTokenFactory.GetToken() => ValidateToken();

        /// <summary>
        /// Asynchronously evaluate the access token.
        /// </summary>
        async Task<string> ValidateToken()
        {
            // With no security context there is nothing to authenticate with, so a null token is
            // returned rather than an error.
            if (Security != null)
            {
                try
                {
                    var request = new global::Security.OAuth.TokenRequest();
                    request.UserName = Security.UserName;
                    request.URI = Location;

                    // The certificate callback ignores the uri and upn it receives and always
                    // supplies the security context's certificate, requested with argument false.
                    var token = await global::Security.OAuth.AccessTokenManager.AcquireTokenAsync(request, (uri,upn) => { return Security.GetX509Certificate2(false); });

                    Trace(Verbose, "M4367-10: using access-token [" + token?.ToString() + "].");
                    return token.access_token;
                }
                catch(Exception x)
                {
                    // Any failure during acquisition, including one raised in the certificate
                    // callback, is rethrown with the quoted location and the original exception
                    // kept as the inner exception.
                    throw new RepositoryConnectException("E4639-04: repository " + Location.Quote() + " authentication failed.", x);
                }
            }
            else
            {
                Trace(Verbose, "M4367-11: access-token NOT available.");
                return null;
            }
        }


        /// <summary>
        /// Evaluate the CUBE client.
        /// </summary>
        ICUBE4365Client ValidateClient()
        {
            // Passes the driver itself as the last argument; it implements both IServiceProvider
            // and IAccessTokenFactory.
            var client = CubeClientFactory.CreateClient (Location, Security, UseWebSocket, this);

            Trace(Verbose, "M4689-10: using client [" + client + "]" 
                + (Security == null ? "" : " security " + Security.UserName.Quote()) + " protocol "
                + (UseWebSocket ? "web-sockets" : "http") + ".");

            return client;
        }

        /// <summary>
        /// Evaluate the attachment signer.
        /// </summary>
        IAttachmentSigner ValidateSigner()
        {
            // Without a security context there is no signer, and the deferred value stays null.
            return Security == null ? null : new CubeAttachmentSigner (Security);
        }


        #region IServiceProvider
        /// <summary>
        /// Returns this driver for any type it can be assigned to, including its base classes and
        /// both implemented interfaces, and returns null for anything else.
        /// </summary>
        public virtual object GetService(Type stype)
        {
            return stype.IsAssignableFrom(GetType()) ? this : null;
        }
        #endregion


        /// <summary>
        /// Despite its name, attachmentsigner is a security context; the signature is computed by
        /// that context over the anchor key and the attach parameters.
        /// </summary>
        protected DRATAVEL.Data.AttachmentSignature ComputeAttachmentSignature (byte[] anchorkey, DRATAVEL.Data.AttachParameters insert, ISecurityContext attachmentsigner)
        {
            return attachmentsigner.ComputeAttachmentSignature(anchorkey, insert);
        }

        /// <summary>
        /// Builds a new signer from the given context on each call, pairs the anchor key with the
        /// attachment as the signed item, and returns the formatter's verdict on the stored
        /// signature.
        /// </summary>
        protected bool ValidateSignature(Data.CubeSignatureData sigdat, ISecurityContext signercontext)
        {
            var signer = new CubeAttachmentSigner(signercontext);
            var item = new DRATAVEL.Data.AttachmentToBeSigned(sigdat.AnchorKey, sigdat.Attachment);
            var formatter = new DRATAVEL.Security.AttachmentSignatureFormatter(signer);
            return formatter.VerifySignature(item, sigdat.Signature);
        }

        protected static SignerReference GetSignerReference (ISecurityContext security)
        {
            // This empty reference is returned only on the trusted-name path; otherwise it is
            // replaced by the parsed result.
            SignerReference signer = new SignerReference();

            // it is a username=X key id=Y pair already
            if (security.IsTrustedName)
            {
                signer.UserName = security.UserName;
                signer.KeyIdentifier = security.KeyIdentifier;
            }
            // User name could be 'Organization1\user1' or 'user1@organization1' - verify organization...
            else
            {
                // The parsed user name supplies the signer reference; the context's KeyIdentifier
                // is not used on this path.
                signer = QualifiedUserNameConverter.Parse(security.UserName);
            }
            return signer;
        }

    }
}
