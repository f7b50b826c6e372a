/*
 * Manages one user's credential per user name as an event-driven state machine, and answers
 * status, credential, manifest and voucher requests from that state. Public methods queue events,
 * handlers registered in the constructor switch states, and OnEnterState starts the work each
 * state needs. A status request first tries a local store or file, then reads a PKCS#12 record
 * from the "scm" endpoint. That record may need a password, or may be created through the "ca"
 * endpoint, before it is saved locally and the state becomes Ready. Callers that must wait are
 * parked in waiter queues and completed when a later state is entered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.DIGID;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
using Common.Stateful;
using Communication.Server.DIGID.Messages;
using Newtonsoft.Json;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.OAuth;

namespace Applications.Chat.Services.DIGID
{
    public class DigidClientManager : StatefulObject
    {
        /// <summary>
        /// One manager per user name, shared process-wide and guarded by locking the dictionary
        /// itself; keys use the default ordinal, case-sensitive string comparison.
        /// </summary>
        private static readonly Dictionary<string, DigidClientManager> _map = new Dictionary<string, DigidClientManager>();
        /// <summary>
        /// Status requests that arrived while the SCM read was in flight; completed on entry to any
        /// StatusAvailable state or failed on entry to Failed.
        /// </summary>
        private readonly WaitableEventQueue<GetStatusEvent> _statuswaiters;
        /// <summary>
        /// SetPassword requests parked while the hosted record is retried with the new password;
        /// completed on PasswordRequired or Ready, failed on Failed.
        /// </summary>
        private readonly WaitableEventQueue<SetPasswordEvent> _passwordwaiters;
        /// <summary>
        /// SetupCredential requests parked during the CA round trip; completed by ProcessCaResult
        /// or failed by ProcessError, not by OnEnterState.
        /// </summary>
        private readonly WaitableEventQueue<SetupCredentialEvent> _certificatewaiters;
        /// <summary>
        /// Service name to binding; looked up for "ca" and "scm" and filled only through
        /// RegisterServiceEndpoint.
        /// </summary>
        private readonly Dictionary<string, HandshakeServiceBinding> _servicebindings;
        /// <summary>
        /// Where the current credential came from; reset to None whenever the credential is cleared
        /// or the Initial state is entered.
        /// </summary>
        private CredentialSource _credentialsource;
        private ISecurityContext _security;
        /// <summary>
        /// Password used to open and export PKCS#12 data and to save the local copy; may stay null
        /// until SetPassword supplies one.
        /// </summary>
        private IPasswordHandle _password;
        /// <summary>
        /// Cached after the first successful fetch and served to every later request, whatever
        /// domain name that request passes.
        /// </summary>
        private IPublicationManifest _domainmanifest;
        private readonly WaitableEventQueue<GetManifestEvent> _manifestwaiters;
        /// <summary>
        /// True while a manifest fetch is in flight, so concurrent GetDomainManifest calls share
        /// one fetch instead of starting more.
        /// </summary>
        private bool _manifestwaiting;

        /// <summary>
        /// Used both as the SCM client's service name and as the service-name extension in
        /// certificate requests.
        /// </summary>
        public string ApplicationService => "syrotix";

        public string UserName { get; }

        DORLERIA.Security.IAONProtectionService Protection { get; }

        protected override Boolean ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DigidClientEventsTraceFlag));

        protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.DigidClientVerboseTraceFlag));

        ISecurityContext Credential => _security;

        private DigidClientManager(String username, IAONProtectionService protection)
        {
            UserName = username ?? throw new ArgumentNullException(nameof(username));
            Protection = protection ?? throw new ArgumentNullException(nameof(protection));
            _statuswaiters = new WaitableEventQueue<GetStatusEvent>();
            _passwordwaiters = new WaitableEventQueue<SetPasswordEvent>();
            _certificatewaiters = new WaitableEventQueue<SetupCredentialEvent>();
            _servicebindings = new Dictionary<String, HandshakeServiceBinding>();
            _manifestwaiters = new WaitableEventQueue<GetManifestEvent>();
            // Each event type has exactly one handler; every state change made by those handlers
            // goes through SetState, which leads to OnEnterState.
            AddHandler<GetStatusEvent>(ProcessGetStatus);
            AddHandler<ScmStatusEvent>(ProcessScmStatus);
            AddHandler<ScmTryOpenEvent>(ProcessScmTryOpen);
            AddHandler<InvalidateStateEvent>(ProcessInvalidateState);
            AddHandler<SetPasswordEvent>(ProcessSetPassword);
            AddHandler<GetCredentialEvent>(ProcessGetCredential);
            AddHandler<SetupCredentialEvent>(ProcessSetupCredential);
            AddHandler<CredentialInstalledEvent>(ProcessCredentialInstalled);
            AddHandler<ReceiveManifestEvent>(ProcessReceiveManifest);
            AddHandler<GetManifestEvent>(ProcessGetManifest);
            AddHandler<CaResultEvent>(ProcessCaResult);
            AddHandler<ResetEvent>(ProcessReset);
            AddHandler<ErrorEvent>(ProcessError);
        }

        /// <summary>
        /// Returns the existing manager when present, ignoring the protection argument in that
        /// case. With createif false and no entry, null is returned instead of creating one.
        /// </summary>
        public static DigidClientManager GetEntry(String username, IAONProtectionService protection, Boolean createif = true)
        {
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("E4811-09: username parameter required.");
            }
            lock (_map)
            {
                if (!_map.TryGetValue(username, out var result) & createif)
                {
                    result = new DigidClientManager(username, protection);
                    _map.Add(username, result);
                }
                return result;
            }
        }

        /// <summary>
        /// With nothrow set, a missing binding yields null; BuildStatusResult relies on this so a
        /// status can be built before the "ca" endpoint is registered.
        /// </summary>
        public String GetServiceEndpoint(String sep, Boolean nothrow = false)
        {
            String result = null;
            lock (_servicebindings)
            {
                if (_servicebindings.TryGetValue(sep, out var resource))
                {
                    result = resource.endpoint;
                }
            }
            if (null == result && !nothrow)
            {
                throw new ApplicationException($"E4669-01: service {sep.Quote()} endpoint not found.");
            }
            return result;
        }

        /// <summary>
        /// A later binding for the same service name replaces the earlier one.
        /// </summary>
        public void RegisterServiceEndpoint(HandshakeServiceBinding argument)
        {
            lock (_servicebindings)
            {
                _servicebindings[argument.service] = argument;
                Trace(true, $"M4679-04: service endpoint: {argument.service.PadRight(16)} -> {argument.endpoint}");
            }
        }

        /// <summary>
        /// GetStatus runs first so a fresh or invalidated manager loads its credential. If that
        /// status ends in Unavailable or PasswordRequired, the credential request still fails with
        /// E4661-18, because only Ready returns one.
        /// </summary>
        public async Task<ISecurityContext> GetCredential()
        {
            await GetStatus();
            return await QueueEvent<GetCredentialEvent>(new GetCredentialEvent()).Task;
        }

        public Task<DigidStatusResult> GetStatus(Boolean reset = false)
        {
            return QueueEvent<GetStatusEvent>(new GetStatusEvent(reset)).Task;
        }

        public Task<IPublicationManifest> GetDomainManifest(String domainname = null)
        {
            return QueueEvent<GetManifestEvent>(new GetManifestEvent(domainname)).Task;
        }

        /// <summary>
        /// Asks the "ca" endpoint for a voucher and needs a Ready credential. The endpoint
        /// identifies the caller by this user's domain and certificate hash, and the reply is CMS
        /// enveloped data that only the credential's private key can decrypt.
        /// </summary>
        public async Task<String> GetPromotionVoucherCode(IRepositoryLocator locator = default)
        {
            NameValueCollection qs = new NameValueCollection();
            // The caller's locator wins; HomeRepository is only the fallback, and with neither set
            // the call fails before any network work.
            locator = locator ?? HomeRepository;
            if (null == locator)
            {
                throw new ArgumentException("E4996-15: repository specification required.");
            }
            ISecurityContext security = await GetCredential();
            HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = new CookieContainer();
            handler.UseCookies = true;
            String uri = GetServiceEndpoint("ca");
            qs["domain"] = UserName;
            qs["kind"] = "voucher-code";
            qs["certhash"] = security.GetCertHashString();
            qs["repo"] = locator.Location;
            // The query is appended to the registered endpoint as is, so the endpoint is expected
            // to carry no query string of its own.
            uri += "?" + UriConverter.EncodeQueryString(qs);
            Trace(Verbose, $"M4997-01: repository {locator.Location.Quote()} promotion voucher request ...", uri);
            using (HttpClient client = new HttpClient(handler))
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (!response.IsSuccessStatusCode)
                {
                    // A 403 becomes an ApplicationException carrying the server's text when there
                    // is any; every other failure status is thrown by EnsureSuccessStatusCode.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        String message = await response.Content.ReadAsStringAsync();
                        Warning(true, $"E4997-04: promotion voucher ({locator.Location}, {UserName}) unavailable.", qs.ToDebugString());
                        message = String.IsNullOrWhiteSpace(message) ? $"E4997-04: promotion voucher request status {response.StatusCode.ToString()}." : $"E4997-04: promotion voucher request failed:\n- {message}";
                        throw new ApplicationException(message);
                    }
                    response.EnsureSuccessStatusCode();
                }
                Byte[] cmscontent = await response.Content.ReadAsByteArrayAsync();
                EnvelopedCms cms = new EnvelopedCms();
                cms.Decode(cmscontent);
                // Decryption searches the credential's certificate collection for the recipient,
                // so the voucher must have been encrypted to this user's certificate.
                cms.Decrypt(security.GetX509CertificateCollection());
                String result = Encoding.UTF8.GetString(cms.ContentInfo.Content);
                Trace(true, "M4997-01: promotion voucher recevied: " + result);
                return result;
            }
        }

        /// <summary>
        /// Valid only from Unavailable. The CA round trip finishes before GetStatus is asked for
        /// the resulting state, which may still be waiting on the SCM read.
        /// </summary>
        public async Task<DigidStatusResult> SetupCredential()
        {
            await QueueEvent<SetupCredentialEvent>(new SetupCredentialEvent()).Task;
            DigidStatusResult result = await GetStatus();
            return result;
        }

        public Task<DigidStatusResult> SetPassword(IPasswordHandle password)
        {
            return QueueEvent<SetPasswordEvent>(new SetPasswordEvent(password)).Task;
        }

        /// <summary>
        /// Returns the manager to Initial, dropping credential and password; the next GetStatus
        /// starts over from the local stores.
        /// </summary>
        public Task Reset() => QueueEvent<ResetEvent>(new ResetEvent()).Task;

        /// <summary>
        /// Base of the states in which a status can be reported at once: Unavailable,
        /// PasswordRequired and Ready. Entering any of them completes the parked status requests.
        /// </summary>
        private abstract class StatusAvailable : StateBase
        {
            protected StatusAvailable()
            { }
        }

        /// <summary>
        /// Entered while the SCM record is being read asynchronously; GetStatus calls made in this
        /// state are parked.
        /// </summary>
        private class ScmRead : StatefulObject.StateBase
        { }

        /// <summary>
        /// Holds the PKCS#12 bytes read from the SCM; entering it queues an attempt to open them.
        /// </summary>
        private class ScmDataFound : StatefulObject.StateBase
        {
            public Byte[] ServiceData { get; }

            public ScmDataFound(Byte[] serviceData)
            {
                ServiceData = serviceData;
            }
        }

        /// <summary>
        /// No credential locally or in the SCM; from here a password may be set or a new credential
        /// requested from the CA.
        /// </summary>
        private class Unavailable : DigidClientManager.StatusAvailable
        { }

        /// <summary>
        /// Previous keeps the ScmDataFound state so SetPassword can return to it and retry the same
        /// bytes without another SCM read.
        /// </summary>
        private class PasswordRequired : DigidClientManager.StatusAvailable
        {
            public StateBase Previous { get; }

            public PasswordRequired(StateBase previous)
            {
                Previous = previous;
            }
        }

        /// <summary>
        /// Entered while a new credential is requested from the CA and written to the SCM.
        /// </summary>
        private class CaCertReq : StatefulObject.StateBase
        { }

        /// <summary>
        /// Entered while the opened hosted credential is saved locally on a pool thread.
        /// </summary>
        private class InstallCredential : StatefulObject.StateBase
        { }

        private class Ready : StatusAvailable
        { }

        /// <summary>
        /// Sticky error state; only GetStatus with reset, Reset or InvalidateState leave it.
        /// </summary>
        private class Failed : StatefulObject.StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Reset only matters when the manager is in Failed; from Initial or Unavailable a status
        /// request always retries the local credential.
        /// </summary>
        private class GetStatusEvent : StatefulObject.WaitableEventTaskBase<DigidStatusResult>
        {
            public Boolean Reset { get; }

            public GetStatusEvent(Boolean reset)
            {
                Reset = reset;
            }
        }

        /// <summary>
        /// The parameter is the requested domain name; null means the manager's own user name.
        /// </summary>
        private class GetManifestEvent : StatefulObject.WaitableEventTaskBase<String, IPublicationManifest>
        {
            public GetManifestEvent(String parameters) : base(parameters)
            { }
        }

        /// <summary>
        /// Carries the outcome of GetManifestWork back onto the event queue, where the shared cache
        /// and waiters are updated.
        /// </summary>
        private class ReceiveManifestEvent : StatefulObject.EventBase
        {
            public Exception Error { get; }
            public GetManifestEvent Trigger { get; }
            public IPublicationManifest Manifest { get; }

            public ReceiveManifestEvent(GetManifestEvent trigger, Exception error, IPublicationManifest manifest)
            {
                Trigger = trigger;
                Manifest = manifest;
                Error = error;
            }
        }

        private class InvalidateStateEvent : StatefulObject.EventBase
        {
            public InvalidateStateEvent()
            { }
        }

        /// <summary>
        /// Exactly one of ServiceData and Error is meant to be set; both null means the SCM has no
        /// record for this user.
        /// </summary>
        private class ScmStatusEvent : StatefulObject.EventBase
        {
            public Byte[] ServiceData { get; }
            public Exception Error { get; }

            public ScmStatusEvent(Byte[] serviceData, Exception error)
            {
                ServiceData = serviceData;
                Error = error;
            }
        }

        private class SetPasswordEvent : StatefulObject.WaitableEventTaskBase<DigidStatusResult>
        {
            public IPasswordHandle Password { get; }

            public SetPasswordEvent(IPasswordHandle password)
            {
                Password = password;
            }
        }

        private class ScmTryOpenEvent : StatefulObject.EventBase
        {
            public ScmTryOpenEvent()
            { }
        }

        /// <summary>
        /// The Int32 result carries no information; the task only signals that the CA step ended.
        /// </summary>
        private class SetupCredentialEvent : StatefulObject.WaitableEventTaskBase<Int32>
        {
            public SetupCredentialEvent()
            { }
        }

        private class GetCredentialEvent : StatefulObject.WaitableEventTaskBase<ISecurityContext>
        {
            public GetCredentialEvent()
            { }
        }

        private class CredentialInstalledEvent : StatefulObject.EventBase
        {
            public CredentialInstalledEvent()
            { }
        }

        private class CaResultEvent : StatefulObject.EventBase
        {
            public CaResultEvent()
            { }
        }

        private class ResetEvent : StatefulObject.WaitableEventTaskBase<Int32>
        {
            public ResetEvent()
            { }
        }

        /// <summary>
        /// Raised by background work; handled differently during a CA request than in any other
        /// state.
        /// </summary>
        private class ErrorEvent : StatefulObject.EventBase
        {
            public readonly Exception Error;

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// This makes a 3072-bit RSA key, has the "ca" endpoint issue a certificate for this user
        /// bound to the "syrotix" service, and stores the result in the SCM, exported with the
        /// current password. It does not set the credential itself; the following ScmRead picks it
        /// up.
        /// </summary>
        private async Task TryCreateHostedCredential()
        {
            X500DistinguishedName subject = new X500DistinguishedName($"CN={UserName}", X500DistinguishedNameFlags.UseUTF8Encoding);
            String location = GetServiceEndpoint("ca");
            AccessToken token = await AccessTokenManager.AcquireTokenAsync(BuildTokenRequest(location));
            Trace(true, $"M4687-06: client creating RSA key for {UserName.Quote()} ...");
            using (RSA rsa = new RSACryptoServiceProvider(3072))
            using (P4671AuthorityClient client = new P4671AuthorityClient())
            {
                DigidCertificateRequest dcreq = new DigidCertificateRequest();
                dcreq.PrivateKey = rsa;
                dcreq.UserName = UserName;
                dcreq.AccessToken = token.access_token;
                dcreq.AuthorityLocation = GetServiceEndpoint("ca");
                dcreq = dcreq.WithExtension(DigidCertificateRequestAttribute.CreateServiceNames(new String[] { ApplicationService }));
                if (null != HomeRepository)
                {
                    dcreq = dcreq.WithRepository(HomeRepository.Location);
                }
                X509Certificate2Collection certcol = await dcreq.Execute();
                Trace(true, $"M4680-08: credential {UserName.Quote()} open ...", certcol.ToDebugString());
                ISecurityContext security = Protection.OpenCredential(certcol);
                await ScmCredentialWrite(security);
            }
        }

        /// <summary>
        /// Builds the chain from the issued certificates and requires its first certificate's
        /// subject to equal the expected distinguished name, returning the chain in that order.
        /// </summary>
        private X509Certificate2Collection ValidateCertificateIssued(X509Certificate2Collection certcol, X500DistinguishedName subject)
        {
            IChainValidator validator = X509ValidatorFactory.CreateChainValidator(certcol);
            validator.Build();
            var chain = validator.CertificateChain;
            X509Certificate cactx = chain.First();
            if (cactx.Subject != subject.Format(false))
            {
                throw new ApplicationException("E4812-08: certificate subject mismatch.");
            }
            Trace(true, $"M4707-13: credential certificate list: {chain.Select(c => c.Subject).ToSeparatorList(" <- ")}");
            X509Certificate2Collection result = new X509Certificate2Collection(chain);
            return result;
        }

        /// <summary>
        /// The endpoint lookup is outside the try, so a missing "scm" binding throws E4669-01
        /// without this warning. Token or client setup failures are pruned, logged and rethrown.
        /// </summary>
        private async Task<ICredentialStoreClient> ScmOpen()
        {
            String location = GetServiceEndpoint("scm");
            ICredentialStoreClient client;
            try
            {
                AccessToken token = await AccessTokenManager.AcquireTokenAsync(BuildTokenRequest(location));
                client = new P4653CredentialStoreClient();
                client.AccessToken = token.access_token;
                client.ServiceName = ApplicationService;
                client.Location = new Uri(location);
            }
            catch (Exception p)
            {
                p = p.PruneToSignificant();
                Warning(true, $"W4799-06: SCM open {location.Quote()} failed: {p.Message}");
                throw p.PreserveStackTrace();
            }
            return client;
        }

        /// <summary>
        /// The export uses the current _password, so the stored record opens later only with that
        /// same password.
        /// </summary>
        private async Task ScmCredentialWrite(ISecurityContext security)
        {
            SecurityExportParameters p = new SecurityExportParameters()
            {
                UserName = UserName,
                Password = _password
            };
            Byte[] servicedata = await SecurityTransfer.Export(security, p);
            Trace(true, $"M4680-08: write credential {security.UserName.Quote()} to SCM ...");
            await ScmWrite(servicedata);
        }

        private async Task ScmWrite(Byte[] servicedata)
        {
            ICredentialStoreClient client = await ScmOpen();
            using (client)
            {
                await client.WriteRecord(ItemKey, servicedata);
            }
            Trace(Verbose, $"M4660-13: credential data to {client.URI.Quote()}.");
        }

        /// <summary>
        /// FileNotFoundException from the store means no record and yields null, which the state
        /// machine treats as Unavailable. Any other failure propagates and leads to Failed.
        /// </summary>
        private async Task<Byte[]> ScmTryRead()
        {
            ICredentialStoreClient client = await ScmOpen();
            Byte[] result;
            try
            {
                result = await client.ReadRecord(ItemKey);
            }
            catch (FileNotFoundException)
            {
                result = null;
            }
            finally
            {
                client.Dispose();
            }
            Trace(Verbose, $"M4656-08: credential {(result == null ? "not found" : "available")} at {client.URI.Quote()}.");
            return result;
        }

        /// <summary>
        /// Any exception while opening, such as one from a missing or mismatched password, returns
        /// false, and the caller then moves to PasswordRequired.
        /// </summary>
        private Boolean TryOpenHostedCredential(Byte[] servicedata)
        {
            Boolean result;
            CredentialParameters b = new CredentialParameters()
            {
                Pkcs12Content = servicedata,
                Password = _password
            };
            ISecurityContext security;
            try
            {
                security = Protection.OpenCredential(b);
                Trace(Verbose, $"M4661-03: hosted credential {security.UserName.Quote()} was opened:", security.ToDebugString(), security.GetRepositoryURIs().ToSeparatorList("\n"));
                SetCredential(security, CredentialSource.SCM);
                result = true;
            }
            catch (Exception e)
            {
                Warning(true, "E4661-02: @TryOpenHostedCredential failed: " + e.Message, e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Tries three places in a fixed order and keeps the first that opens. If the user store
        /// fails and the local file opens, the source is LocalFile and the one collected error is
        /// dropped. If all three fail, their errors are combined, logged together and the
        /// credential is cleared.
        /// </summary>
        private Boolean TryOpenLocalCredential()
        {
            Boolean result = false;
            CredentialParameters cp;
            ISecurityContext security = null;
            var exl = new List<Exception>();
            CredentialSource cspu = CredentialSource.None;
            Int32 stage = 1;
            try
            {
                cp = new CredentialParameters();
                cp.Password = _password;
                cp.Name = UserName;
                stage = 1;
                // The break inside the try leaves the while loop, not the switch, so stage only
                // advances after a failed open.
                while (stage <= 3)
                {
                    switch (stage)
                    {
                        case 1: // private user store
                            cp.UseStore = true;
                            cspu = CredentialSource.UserKeyStore;
                            break;
                        case 2: // local file
                            cp.UseStore = false;
                            cspu = CredentialSource.LocalFile;
                            break;
                        // Stage 3 adds UseMachineStore to the same parameter object; the default
                        // case keeps the loop ending even for an unexpected stage value.
                        case 3: // machine store
                        default:
                            cp.UseStore = true;
                            cp.UseMachineStore = true;
                            cspu = CredentialSource.DeviceKeyStore;
                            break;
                    }
                    try
                    {
                        security = Protection.OpenCredential(cp);
                        break;
                    }
                    catch (Exception f)
                    {
                        exl.Add(f.PruneToSignificant());
                    }
                    stage += 1;
                }
                if (null == security)
                {
                    throw new AggregateException(exl);
                }
                SetCredential(security, cspu);
                Trace(Verbose, $"M4657-21: user {UserName.Quote()} local credential {Credential.UserName.Quote()} opened.");
                result = true;
            }
            catch (Exception e)
            {
                e = e.PruneToSignificant();
                Warning(true, $"E4656-03: local credential {UserName.Quote()} NOT available.", e);
                ClearCredential();
            }
            return result;
        }

        /// <summary>
        /// Always true, so a hosted credential that opens is always saved locally before Ready.
        /// </summary>
        public Boolean ShouldInstallCredential => true;

        public IRepositoryLocator HomeRepository { get; set; }

        /// <summary>
        /// Fixed record key under which the credential is read from and written to the SCM.
        /// </summary>
        public String ItemKey => "dorleria:4656:main";

        public String RecoveryCode { get; set; }

        /// <summary>
        /// UseStore and UseMachineStore only steer where InstallCredentialWork saves the
        /// credential; local lookup in TryOpenLocalCredential ignores them.
        /// </summary>
        public Boolean UseStore { get; set; }

        public Boolean UseMachineStore { get; set; }

        /// <summary>
        /// Export to the SCM goes through this view of Protection, which is used only when writing
        /// a newly issued credential.
        /// </summary>
        private ISecurityTransfer SecurityTransfer => Protection as ISecurityTransfer;

        /// <summary>
        /// Background work started here never changes state directly; it reports back by queuing an
        /// event, so every transition happens in an event handler.
        /// </summary>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            switch (snew)
            {
                // Initial wipes password, source and credential, so Reset and InvalidateState both
                // force the next GetStatus to reload everything.
                case StatefulObject.Initial init:
                    _password = null;
                    _credentialsource = CredentialSource.None;
                    _security = null;
                    break;
                case ScmRead stscmread:
                    // The continuation turns the read outcome into an ScmStatusEvent: data leads
                    // to ScmDataFound, null to Unavailable, and an exception to Failed.
                    ScmTryRead().ContinueWith(t =>
                    {
                        Exception exc = t.Exception;
                        if (null != exc)
                        {
                            exc = exc.PruneToSignificant();
                            Warning(true, $"W4656-10: service credential acquisition error [{exc.GetType().Name}]: {exc.Message}", exc);
                            QueueEvent<ScmStatusEvent>(new ScmStatusEvent(null, exc));
                        }
                        else
                        {
                            QueueEvent<ScmStatusEvent>(new ScmStatusEvent(t.Result, null));
                        }
                    });
                    break;
                case ScmDataFound strd:
                    QueueEvent<ScmTryOpenEvent>(new ScmTryOpenEvent());
                    break;
                case PasswordRequired strd:
                    CompletePasswordWaiters();
                    break;
                case CaCertReq cerreq:
                    // Success only means the record was written; CaResultEvent then rereads it
                    // through ScmRead, while failures go to ProcessError.
                    TryCreateHostedCredential().ContinueWith(t =>
                    {
                        Exception exc = t.Exception;
                        if (null != exc)
                        {
                            QueueEvent<ErrorEvent>(new ErrorEvent(exc));
                        }
                        else
                        {
                            QueueEvent<CaResultEvent>(new CaResultEvent());
                        }
                    });
                    break;
                case InstallCredential instcre:
                    // Saving may block on the key store, so it runs on a pool thread and reports
                    // back with CredentialInstalledEvent or ErrorEvent.
                    Task.Factory.StartNew(InstallCredentialWork);
                    break;
                case Ready ready:
                    CompletePasswordWaiters();
                    break;
                // Fails status and password waiters only; certificate waiters never reach Failed
                // because ProcessError handles errors raised during CaCertReq.
                case Failed error:
                    FailAllWaiters(error.Error);
                    break;
            }
            // Runs after the switch so PasswordRequired and Ready complete password waiters and
            // status waiters on the same entry.
            if (snew is StatusAvailable)
            {
                CompleteStatusWaiters();
            }
        }

        private void FailAllWaiters(Exception error)
        {
            _statuswaiters.Complete(error);
            _passwordwaiters.Complete(error);
        }

        private void CompleteStatusWaiters()
        {
            _statuswaiters.Complete(null, (e) => e.Result = BuildStatusResult());
        }

        private void CompletePasswordWaiters()
        {
            _passwordwaiters.Complete(null, (e) => e.Result = BuildStatusResult());
        }

        /// <summary>
        /// From Initial, Unavailable, or Failed with reset, a local credential gives Ready at once;
        /// otherwise the SCM read starts and the request waits. In any state other than ScmRead and
        /// the StatusAvailable states, such as ScmDataFound or CaCertReq, it fails with E4656-12.
        /// </summary>
        private void ProcessGetStatus(GetStatusEvent e)
        {
            Boolean pending = false;
            Exception error = null;
            try
            {
                // Parses as Initial or Unavailable or (Failed and Reset), because && binds tighter
                // than ||.
                if (State is StatefulObject.Initial || State is Unavailable || State is Failed && e.Reset)
                {
                    if (TryOpenLocalCredential())
                    {
                        SetState(new Ready());
                    }
                    else
                    {
                        SetState(new ScmRead());
                    }
                }
                if (State is ScmRead) // Checking status: SCM
                {
                    pending = _statuswaiters.Enqueue(e);
                }
                else if (State is StatusAvailable ready)
                {
                    e.Result = BuildStatusResult();
                }
                else
                {
                    throw new InvalidOperationException($"E4656-12: status unavailable in state [{State}].");
                }
            }
            catch (Exception p)
            {
                error = p;
            }
            // A parked event is completed later by its waiter queue; everything else is completed
            // here, with or without an error.
            if (!pending)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// The first request without a cached manifest starts the fetch; it and every later request
        /// wait in the manifest queue until ProcessReceiveManifest.
        /// </summary>
        private void ProcessGetManifest(GetManifestEvent e)
        {
            Boolean pending = false;
            Exception error = null;
            try
            {
                if (null == _domainmanifest)
                {
                    if (!_manifestwaiting)
                    {
                        _manifestwaiting = true;
                        GetManifestWork(e);
                    }
                    pending = _manifestwaiters.Enqueue(e);
                }
                else
                {
                    e.Result = _domainmanifest;
                }
            }
            catch (Exception p)
            {
                error = p;
            }
            if (!pending)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Clears the in-flight flag whether or not a manifest arrived, so a failed fetch is
        /// retried on the next request. A null manifest fails all waiters and leaves the cache
        /// empty.
        /// </summary>
        private void ProcessReceiveManifest(ReceiveManifestEvent e)
        {
            Exception error = null;
            if (_manifestwaiting)
            {
                _manifestwaiting = false;
            }
            IPublicationManifest manifest = e.Manifest;
            if (manifest != null)
            {
                _domainmanifest = manifest;
            }
            else
            {
                error = error ?? new ApplicationException("E4995-23: domain manifest not received.");
            }
            _manifestwaiters.Complete(error, (u) => u.Result = _domainmanifest);
        }

        /// <summary>
        /// Events arriving after the state has moved on from ScmRead are ignored, so a late read
        /// result cannot overwrite a newer state.
        /// </summary>
        private void ProcessScmStatus(ScmStatusEvent e)
        {
            if (State is ScmRead)
            {
                Byte[] data = e.ServiceData;
                if (null != data)
                {
                    SetState(new ScmDataFound(data));
                }
                else
                {
                    Exception error = e.Error;
                    if (null != error)
                    {
                        SetState(new Failed(error));
                    }
                    else
                    {
                        SetState(new Unavailable());
                    }
                }
            }
        }

        /// <summary>
        /// Entering ScmDataFound queues this event, so it runs once per entry, including the
        /// re-entry caused by SetPassword.
        /// </summary>
        private void ProcessScmTryOpen(ScmTryOpenEvent e)
        {
            if (State is ScmDataFound strd)
            {
                if (TryOpenHostedCredential(strd.ServiceData))
                {
                    if (ShouldInstallCredential)
                    {
                        SetState(new InstallCredential());
                    }
                    else
                    {
                        SetState(new Ready());
                    }
                }
                else
                {
                    SetState(new PasswordRequired(strd));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessInvalidateState(InvalidateStateEvent e)
        {
            SetState(new StatefulObject.Initial());
        }

        /// <summary>
        /// In PasswordRequired the password is stored and the saved ScmDataFound is re-entered, so
        /// the same SCM bytes are retried. The request then waits for Ready, PasswordRequired again
        /// or Failed. In Unavailable the password is only stored for a later SetupCredential, and
        /// the current status is returned.
        /// </summary>
        private void ProcessSetPassword(SetPasswordEvent e)
        {
            Boolean pending = false;
            Exception error = null;
            try
            {
                if (State is PasswordRequired strpwdreq)
                {
                    if (strpwdreq.Previous is ScmDataFound prevdf)
                    {
                        _password = e.Password;
                        SetState(prevdf);
                        pending = _passwordwaiters.Enqueue(e);
                    }
                    else
                    {
                        throw new InvalidOperationException($"E4661-17: can not use password in state [{State}].");
                    }
                }
                else if (State is Unavailable unavailable)
                {
                    Trace(true, "M4680-09: password was set.");
                    _password = e.Password;
                    e.Result = BuildStatusResult();
                }
                else
                {
                    throw new InvalidOperationException($"E4661-16: can not set password in state [{State}].");
                }
            }
            catch (Exception p)
            {
                error = p;
            }
            if (!pending)
            {
                e.Complete(error);
            }
        }

        private void ProcessGetCredential(GetCredentialEvent e)
        {
            Exception error = null;
            try
            {
                if (State is Ready)
                {
                    e.Result = Credential;
                }
                else
                {
                    throw new InvalidOperationException($"E4661-18: credential unavailable in state [{State}].");
                }
            }
            catch (Exception p)
            {
                error = p;
            }
            e.Complete(error);
        }

        /// <summary>
        /// The request is parked before the state changes, so it is already queued when the CA work
        /// that completes it starts.
        /// </summary>
        private void ProcessSetupCredential(SetupCredentialEvent e)
        {
            Boolean pending = false;
            Exception error = null;
            try
            {
                if (State is Unavailable)
                {
                    pending = _certificatewaiters.Enqueue(e);
                    SetState(new CaCertReq());
                }
                else
                {
                    throw new InvalidOperationException($"E4679-07: cannot request certificate in state [{State}].");
                }
            }
            catch (Exception p)
            {
                error = p;
            }
            if (!pending)
            {
                e.Complete(error);
            }
        }

        private void ProcessCredentialInstalled(CredentialInstalledEvent e)
        {
            if (State is InstallCredential)
            {
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Certificate waiters are completed before the state check, so SetupCredential callers are
        /// released even when the state has already moved on.
        /// </summary>
        private void ProcessCaResult(CaResultEvent e)
        {
            _certificatewaiters.Complete(null);
            if (State is CaCertReq)
            {
                SetState(new ScmRead());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Completes right away; it does not wait for or cancel background work started by the
        /// previous state.
        /// </summary>
        private void ProcessReset(ResetEvent e)
        {
            if (!(State is StatefulObject.Initial))
            {
                SetState(new StatefulObject.Initial());
            }
            e.Complete(null);
        }

        /// <summary>
        /// A CA failure is recoverable: its waiters fail and the manager returns to Unavailable.
        /// Errors from any other state, such as a failed local save, put the manager in Failed.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (State is CaCertReq)
            {
                Warning(true, $"W4679-10: certificate request failed:", e.Error);
                _certificatewaiters.Complete(e.Error);
                SetState(new Unavailable());
            }
            else
            {
                Warning(true, $"W4924-08: client failed in state [{State}]: {e.Error.Message}", e.Error);
                SetState(new Failed(e.Error));
            }
        }

        /// <summary>
        /// Rejects null, so a null credential is only ever produced by ClearCredential or the
        /// Initial state.
        /// </summary>
        private void SetCredential(ISecurityContext security, CredentialSource source)
        {
            if (null != security)
            {
                _credentialsource = source;
                _security = security;
                Trace(true, $"M4691-06: credential {security.UserName.Quote()} ({source}) assigned.");
            }
            else
            {
                throw new ArgumentNullException(nameof(security));
            }
        }

        private void ClearCredential()
        {
            _credentialsource = CredentialSource.None;
            _security = null;
        }

        /// <summary>
        /// Saves the credential under its common name with the current password, in the store
        /// chosen by UseStore and UseMachineStore.
        /// </summary>
        private void InstallCredentialWork()
        {
            Exception error = null;
            CredentialParameters cp = new CredentialParameters();
            try
            {
                cp.UseStore = UseStore;
                cp.UseMachineStore = UseMachineStore;
                cp.Name = Credential.CommonName;
                cp.Password = _password;
                Protection.Save(Credential, cp);
                QueueEvent<CredentialInstalledEvent>(new CredentialInstalledEvent());
            }
            catch (Exception e)
            {
                error = e.PruneToSignificant();
                QueueEvent<ErrorEvent>(new ErrorEvent(e));
            }
            finally
            {
                Trace(true, error == null ? LogSeverity.Verbose : LogSeverity.Warning, $"M4691-03: credential {cp.Name.Quote()} installation" + (error == null ? " successful." : $" failed [{error.GetType().Name}]:"), cp.ToDebugString(), Credential.ToDebugString(), error);
            }
        }

        /// <summary>
        /// The result always comes back through ReceiveManifestEvent, with the exception captured
        /// instead of thrown, because an async void method has no task to observe.
        /// </summary>
        private async void GetManifestWork(GetManifestEvent e)
        {
            Exception error = null;
            IPublicationManifest manifest = null;
            try
            {
                using (P4671AuthorityClient client = new P4671AuthorityClient())
                {
                    // A null domain parameter falls back to the manager's user name.
                    client.DomainName = e.Parameters ?? UserName;
                    client.Location = new Uri(GetServiceEndpoint("ca"));
                    var content = await client.GetDomainManifest("manifest");
                    using (MemoryStream ms = new MemoryStream(content))
                    {
                        manifest = XmlManifestFactory.Read(ms);
                    }
                }
                e.Result = manifest;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            QueueEvent<ReceiveManifestEvent>(new ReceiveManifestEvent(e, error, manifest));
        }

        /// <summary>
        /// Reflects the current state and credential. Certificates stays null for an empty
        /// collection, and otherwise gets one entry per certificate carrying its index and the
        /// total count; with three certificates the indexes are 0, 1 and 2, each with count 3.
        /// </summary>
        private DigidStatusResult BuildStatusResult()
        {
            DigidStatusResult result = new DigidStatusResult();
            result.UserName = UserName;
            result.IsCredentialAvailable = (Credential != null);
            result.IsPasswordRequired = State is PasswordRequired;
            result.ServiceURI = GetServiceEndpoint("ca", true);
            result.Disposition = GetDispositionFromState(State);
            result.CredentialSource = _credentialsource;
            ISecurityContext security = Credential;
            if (null != security)
            {
                result.IsCredentialAvailable = true;
                result.RepositoryURIs = new RepositoryList().WithLocations(security.GetRepositoryURIs());
                X509Certificate2Collection xcol = security.GetX509CertificateCollection();
                Int32 count = xcol.Count;
                for (Int32 i = 0; i < count; i++)
                {
                    result.Certificates = result.Certificates ?? new CertificateList();
                    result.Certificates.WithCertificate(ChatCertificateConverter.GetCertificateStatusForChain(xcol[i], i, count));
                }
            }
            return result;
        }

        /// <summary>
        /// Only Ready, PasswordRequired and Unavailable have their own disposition; every other
        /// state, including Initial and Failed, reports Unspecified.
        /// </summary>
        private DigidDisposition GetDispositionFromState(StateBase state)
        {
            DigidDisposition result;
            if (state is Ready)
            {
                result = DigidDisposition.Ready;
            }
            else if (state is PasswordRequired)
            {
                result = DigidDisposition.Password;
            }
            else if (state is Unavailable)
            {
                result = DigidDisposition.Unavailable;
            }
            else
            {
                result = DigidDisposition.Unspecified;
            }
            return result;
        }

        /// <summary>
        /// The token is requested for this user and scoped to the given endpoint URI, so "ca" and
        /// "scm" each get their own token.
        /// </summary>
        private TokenRequest BuildTokenRequest(String sep)
        {
            TokenRequest result = new TokenRequest();
            result.UserName = UserName;
            result.URI = sep;
            return result;
        }
    }
}
