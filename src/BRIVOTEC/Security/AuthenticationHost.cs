/*
 * Runs the host side of a certificate-based authentication exchange. Each incoming RelayMessage is
 * mapped to a session keyed by sender address and session value, and an empty reply is returned at
 * once. The protocol step then runs on a background task that fills and flushes that reply's body.
 * Sessions lazily create a protocol driver and are dropped when it completes or throws. Registered
 * tickets each get one lazily created access token, stored in a token table that LookupTicket
 * reads. Certificates are made here too: a lazily built self-signed host certificate, and peer
 * validation certificates it issues when a key-id lookup misses the map.
 */
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using DRATAVEL.Data;
using Security.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BRIVOTEC.Diagnostics;
using Serialization.BER;
using Serialization.OBTANOR;
using System.Security.Cryptography;

namespace BRIVOTEC.Security {


    /// <summary>
    /// Provides a bidirectional authentication and key-exchange protocol based on certificates,
    /// and allowing subsequent database two-way secure encrypted networking using credentialing.
    /// 
    /// This server will respond to requests from the <see cref="P4759AuthClient"/> counterpart.
    /// </summary>
    class AuthenticationHost : StatefulObject, IAuthenticationProtocolHost, ICertificateKeyMap {
        /// <summary>
        /// Session table keyed by the string GetSession builds; entries are added there, removed in
        /// ClearSession, and every access locks the dictionary itself.
        /// </summary>
        readonly Dictionary<string, SessionEntry> _sessions;
        /// <summary>
        /// Keyed by the ticket's TicketKey bytes; ByteArrayComparer compares keys by content,
        /// because default byte[] equality is reference identity and an equal key in a different
        /// array would miss.
        /// </summary>
        readonly Dictionary<byte[], TicketEntry> _tickets;
        /// <summary>
        /// Holds the self-signed host certificate; Lazy's default thread-safe mode runs
        /// ValidateHostCertificate once even when several background tasks read HostCertificate
        /// together.
        /// </summary>
        readonly Lazy<X509Certificate2> _hostcertificate;
        /// <summary>
        /// Maps access token bytes to the ticket entry that owns the token; CreateAccessToken fills
        /// it, LookupTicket reads it, and both lock the dictionary itself.
        /// </summary>
        readonly Dictionary<byte[], TicketEntry> _tokens;

        protected X509Certificate2 HostCertificate => _hostcertificate.Value;

        /// <summary>
        /// Every certificate created here is inserted into this map, and the ICertificateKeyMap
        /// members delegate to it.
        /// </summary>
        public X509CertificateKeyMap CertMap { get; }

        protected IConsensusNode Node { get; }

        public AuthenticationHost(IConsensusNode node) {
            Node = node;
            CertMap = new X509CertificateKeyMap();
            _sessions = new Dictionary<string, SessionEntry>();
            // No certificate is built in the constructor; the first read of HostCertificate, from
            // CreateProtocolDriver or CreateNodeValidationCertificate, builds it.
            _hostcertificate = new Lazy<X509Certificate2>(ValidateHostCertificate);
            _tickets = new Dictionary<byte[], TicketEntry>(new ByteArrayComparer());
            _tokens = new Dictionary<byte[], TicketEntry>(new ByteArrayComparer());
        }

        public override string ToString() => base.ToString() + "(" + Node.ID + ")";

        /// <summary>
        /// Only I/O tracing follows a runtime trace flag; the X509, token, ticket and session flags
        /// below are constant false.
        /// </summary>
        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(P4759IOTraceFlag));
        protected bool ShowX509 => false;
        protected bool ShowTokens => false;
        protected bool ShowTickets => false;
        protected bool ShowSession => false;


        /// <summary>
        /// Logs an exception for debugging purposes.
        /// </summary>
        /// <param name="task"></param>
        protected void CheckTaskException(Task task) {
            // Exception is null unless the task faulted; the continuation runs on any completion,
            // so the null check skips successful tasks.
            Exception exception = task.Exception;
            if (exception != null) {
                exception = ExceptionExtensions.PruneToSignificant(exception);
                this.Warning(true, "W4759-10: CUBE authentication FATAL error: " + exception.Message, exception);
            }
        }


        /// <summary>
        /// Creates a certificate signing request from the given subject.
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        private CertificateRequest CreateCertificateRequest(Subject subject) {
            // With NetworkName "node1" and ContingentName "alpha" the principal is
            // "CN=node1,O=alpha".
            var principal = "CN=" +
                            subject.NetworkName + "," +
                            "O=" +
                            Node.Contingent.ContingentName;

            var request = default(CertificateRequest);
            // Only RSA keys are accepted, signed with SHA-256 and PKCS#1 v1.5 padding; any other
            // key object throws NotSupportedException.
            switch (subject.PublicKey.KeyObject) {
                case RSA rsakey:
                    request = new CertificateRequest(
                        principal,
                        rsakey,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                    break;
                default:
                    throw new NotSupportedException(
                        "E4760-13: CUBE authentication key [" + subject.PublicKey.KeyObject + "].");
            }
            return request;
        }

        /// <summary>
        /// Creates a new X509 certificate, self-signed if issuer is null.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="issuer"></param>
        /// <returns></returns>
        private X509Certificate2 CreateX509Certificate(Subject subject, X509Certificate2 issuer = null) {
            try {
                // Only TypeLoadException selects the fallback; any other error from the request
                // path propagates to the caller.
                return CreateX509CertificateFromRequest(subject, issuer);
            }
            catch (TypeLoadException) {
                // The runtime has no CertificateRequest (Mono): the same certificate is signed by
                // the project's own X.509 code.
                return CreateX509CertificateFromTBS(subject, issuer);
            }
        }

        /// <summary>
        /// The certificate CreateX509CertificateFromRequest makes, signed through ToBeSigned.
        /// </summary>
        private X509Certificate2 CreateX509CertificateFromTBS(Subject subject, X509Certificate2 issuer) {
            // Same key rule as CreateCertificateRequest: a non-RSA key throws the same
            // NotSupportedException.
            var key = subject.PublicKey.KeyObject as RSA
                ?? throw new NotSupportedException("E4760-13: CUBE authentication key [" + subject.PublicKey.KeyObject + "].");
            var tbs = new ToBeSigned();
            tbs.Subject = new global::Security.X500.DistinguishedName(new X500DistinguishedName("CN=" + subject.NetworkName + ", O=" + Node.Contingent.ContingentName).RawData);
            // For a self-signed certificate the issuer name is the subject name.
            tbs.Issuer = issuer == null ? tbs.Subject : new global::Security.X500.DistinguishedName(issuer.SubjectName.RawData);
            // The serial is 8 random bytes with the top bit of the first byte cleared, so the DER
            // integer it encodes stays positive.
            tbs.SerialNumber = CreateNonce(8, true);
            tbs.SignatureAlgorithm = new global::Security.Methods.Signature.RSASHA256SignatureMethod();
            tbs.NotBefore = DateTime.UtcNow;
            // NotAfter is the earlier of issuer expiry and now plus 30 days; an issuer expiring in
            // 10 days yields a 10-day certificate, one expiring in 90 days yields 30.
            tbs.NotAfter = issuer != null && issuer.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30d) ? issuer.NotAfter.ToUniversalTime() : DateTime.UtcNow.AddDays(30d);
            if (issuer == null) {
                // A self-signed root is marked as a CA with path length 1, allowing at most one
                // further CA below it in a chain.
                tbs.Extensions.Add(new global::Security.X509.Extensions.BasicConstraintsExtension { IsCA = true, PathLength = 1 });
            }
            tbs.KeyInfo = PublicKeyInfo.CreateFromAlgorithm(key);
            // Self-signed certificates are signed with the subject's own key, issued ones with the
            // issuer's RSA private key; the signed DER bytes are parsed back into an
            // X509Certificate2.
            var certificate = new X509Certificate2(tbs.Sign(issuer == null ? key : issuer.GetRSAPrivateKey()).GetOuterBytes());
            // Only the self-signed certificate gets the private key attached; an issued
            // certificate is returned carrying only the public key.
            return issuer == null ? certificate.CopyWithPrivateKey(key) : certificate;
        }

        private X509Certificate2 CreateX509CertificateFromRequest(Subject subject, X509Certificate2 issuer) {
            var certificate = default(X509Certificate2);
            var request = CreateCertificateRequest(subject);
            var notbefore = new DateTimeOffset(DateTime.UtcNow);
            var notafter = notbefore.AddDays(30d);
            if (issuer == null) {
                // BasicConstraints: certificate authority true, path length constraint present
                // with value 1, marked critical, matching the fallback path.
                request.CertificateExtensions.Add(
                    new X509BasicConstraintsExtension(true, true, 1, true)
                    );
                // CreateSelfSigned returns the certificate with the request's private key already
                // associated, which later lets it act as issuer in request.Create.
                certificate = request.CreateSelfSigned(notbefore, notafter);
            }
            else {
                // Don't allow extending past the expiry of the issuer.
                if (issuer.NotAfter < notafter) notafter = issuer.NotAfter;
                // Same 8-byte serial with the top bit cleared as the fallback path.
                var serialnumber = CreateNonce(8, true);
                // CertificateRequest.Create throws if notafter is later than the issuer's
                // NotAfter, which is why the clamp above precedes this call; the issuer must also
                // hold a private key.
                certificate = request.Create(issuer, notbefore, notafter, serialnumber);
            }
            return certificate;
        }

        /// <summary>
        /// Creates a new self-signed X509 certificate representing this host.
        /// </summary>
        /// <returns></returns>
        private X509Certificate2 ValidateHostCertificate() {
            // Builds a fresh self-signed certificate from the node's instance subject on every
            // call; the Lazy field limits it to one run.
            var cert = default(X509Certificate2);

            var subject = Node.InstanceCertificate.Subject;
            cert = CreateX509Certificate(subject);
            Trace(ShowX509,
                "M4760-15: CUBE authenticator using certificate " +
                cert.Subject.Quote() + ".");
            // Inserting the host certificate lets key-id lookups find it without reaching the peer
            // path.
            CertMap.Insert(cert);
            CUBESecurityMonitor.Report(SecurityEventCode.NodeAuthCertCreate, cert);

            return cert;
        }

        /// <summary>
        /// Creates a certificate to validate a given node, signed by the host cert.
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        private X509Certificate2 CreateNodeValidationCertificate(Subject subject) {

            var pki = subject.PublicKey;
            var cert = default(X509Certificate2);

            var principal =
                "CN=" + subject.NetworkName + "," +
                "O=" + Node.Contingent.ContingentName;
            // Reading HostCertificate may build the host certificate first; the issued certificate
            // lasts at most 30 days and never past the host certificate's expiry.
            cert = CreateX509Certificate(subject, HostCertificate);
            Trace(ShowX509,
                "M4765-13: CUBE authentication C4765 certificate created:",
                cert.RawData.ToPrettyString());
            // Once inserted, a later lookup for the same key id hits CertMap instead of issuing
            // another certificate.
            CertMap.Insert(cert);
            CUBESecurityMonitor.Report(SecurityEventCode.NodeValCertCreate, cert);
            return cert;
        }

        /// <summary>
        /// Creates an authentication protocol driver from the id.
        /// </summary>
        /// <param name="protocolid"></param>
        /// <returns></returns>
        private IAuthenticationProtocol CreateProtocolDriver(int protocolid) {
            var protocol = default(IAuthenticationProtocol);
            // Only protocol id 0 is known, giving a P4759AuthServer bound to the host certificate;
            // any other id throws, which TransactWork turns into an error reply and the end of the
            // session.
            switch (protocolid) {
                case 0:
                    protocol = new P4759AuthServer(this, HostCertificate);
                    break;
                default:
                    throw new NotSupportedException(
                        "E4750-08: CUBE authentication protocol " + protocolid +
                        " was not supported.");
            }
            return protocol;
        }

        /// <summary>
        /// Creates a new access token for the given ticket.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private AccessTokenInfo CreateAccessToken(TicketEntry entry) {
            var accesstoken = new AccessTokenInfo();
            var ticket = entry.Ticket;
            // The token is 16 random bytes with the top bit left as generated; it is also the key
            // into _tokens.
            accesstoken.AccessToken = CreateNonce(16, false);
            accesstoken.CreationTime = UniqueTimeSource.GetUniqueTime();
            // Every token gets the same fixed TTL, whatever the ticket.
            accesstoken.TTL = 9999;
            Trace(ShowTokens,
                "M4764-05: CUBE authentication TOKEN created " + accesstoken.AccessToken.To20String() +
                " at " + Node.Address + ":",
                accesstoken.ToDebugString());
            lock (_tokens) {
                // Dictionary.Add throws on a duplicate key; TicketEntry's Lazy calls this method
                // once per ticket entry.
                _tokens.Add(accesstoken.AccessToken, entry);
            }
            return accesstoken;
        }


        /// <summary>
        /// Creates a nonce.
        /// </summary>
        /// <param name="numberofbytes"></param>
        /// <param name="clearmsb"></param>
        /// <returns></returns>
        public static byte[] CreateNonce(int numberofbytes = 16, bool clearmsb = false) {
            // Each call makes its own cryptographic RandomNumberGenerator; with clearmsb, a first
            // byte of 0xC3 becomes 0x43, and numberofbytes must be at least 1 or result[0] throws.
            var result = new byte[numberofbytes];
            var random = RandomNumberGenerator.Create();
            random.GetBytes(result);
            if (clearmsb) result[0] &= 0x7f;
            return result;
        }


        /// <summary>
        /// Implements the ICertificateKeyMap interface.
        /// </summary>
        /// <param name="keyid"></param>
        /// <returns></returns>
        X509Certificate2 ICertificateKeyMap.Lookup(string keyid) {
            // Checks CertMap first; on a miss it asks the consensus service for the peer's subject
            // and, if found, issues and inserts a validation certificate signed by the host
            // certificate; otherwise it returns null.
            var cert = CertMap.Lookup(keyid);
            if (cert == null) {
                var peercert = Node.CS.GetOtherNodeCert4765(keyid, null);
                if (peercert != null) {
                    cert = CreateNodeValidationCertificate(peercert);
                }
            }
            return cert;
        }


        /// <summary>
        /// Implements the ICertificateKeyMap interface.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        bool ICertificateKeyMap.Insert(X509Certificate2 cert) => CertMap.Insert(cert);


        /// <summary>
        /// Implements the IAuthenticationProtocolHost interface.
        /// </summary>
        /// <param name="ticket"></param>
        /// <param name="token"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        AccessTokenInfo IAuthenticationProtocolHost.Register(
            IContingentAccessTicket ticket,
            AccessTokenInfo token, int options) {
            var accesstoken = default(AccessTokenInfo);
            // A ticket whose TicketKey is already known reuses its entry, so registering the same
            // ticket again returns the same token.
            var entry = this.GetTicketEntry(ticket);
            Trace(ShowTickets,
                "W4762-09: CUBE authentication TICKET " +
                ticket.TicketKey.To20String() + " registered:",
                ticket.ToDebugString(),
                accesstoken.ToDebugString());
            // The first read of entry.Token creates the token and adds it to _tokens; later reads
            // return that same object.
            accesstoken = entry.Token;
            // The client certificate's parameters go to the database on every Register call,
            // repeats included.
            Node.Database.CertificateRegister(this.GetCertificateParameters(ticket));
            return accesstoken;
        }


        /// <summary>
        /// Implements the IAuthenticationProtocolHost interface.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="purpose"></param>
        /// <returns></returns>
        bool IAuthenticationProtocolHost.Validate(X509Certificate2 cert, string purpose) {
            // Only the three purpose strings below can yield true; any other purpose returns
            // false.
            bool isvalid = false;
            Warning(false,
                "W4762-10: TODO: validate certificate " + cert.Subject.Quote() +
                " for purpose " + purpose + ".");
            switch (purpose) {
                case "consensus-member":
                case "contingent-member":
                    CUBESecurityMonitor.Report(SecurityEventCode.NodeCertCheck, cert);
                    isvalid = true;
                    break;
                case "contingent-client":
                    CUBESecurityMonitor.Report(SecurityEventCode.ClientCertCheck, cert);
                    // a self-signed client is known by its key, an issued one by its chain to a trusted root
                    isvalid = global::DORLERIA.Security.X509ValidatorFactory.CreateChainValidator(cert).Build();
                    break;
            }
            return isvalid;
        }


        /// <summary>
        /// Implements the server-side authentication exchange control-flow.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public IEnumerable<RelayMessage> ReceiveMessage(RelayMessage input) {
            // As an iterator this body runs only when the result is enumerated; the reply is
            // yielded before TransactWork finishes, and its body is written and flushed later from
            // the task.
            var session = GetSession(input);
            var output = CreateResponseMessage(input);
            // Execute the request transaction on another task.
            Task.Factory.StartNew(() => this.TransactWork(session, input, output))
                .ContinueWith(this.CheckTaskException);
            yield return output;
        }


        /// <summary>
        /// Looks up a ticket given an access token.
        /// </summary>
        /// <param name="accesstoken"></param>
        /// <returns></returns>
        public IContingentAccessTicket LookupTicket(byte[] accesstoken) {
            var ticket = default(IContingentAccessTicket);
            lock (_tokens) {
                // Lookup compares token bytes by content; an unknown token logs a warning and
                // returns null.
                if (_tokens.TryGetValue(accesstoken, out var h)) {
                    ticket = h.Ticket;
                }
                else {
                    this.Warning(true,
                        "W4767-05: CUBE token " + accesstoken.To20String() +
                        " at " + Node.Address + " was not found.");
                }
            }
            return ticket;
        }


        /// <summary>
        /// Protocol processing task.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="session"></param>
        private void TransactWork(SessionEntry session,
            RelayMessage input, RelayMessage output) {
            var requestdone = false;

            // The input body is decoded as an AuthenticationFrame carrying the protocol id and the
            // protocol's own data.
            var request = AuthenticationSerializer.Deserialize(input.Body);
            Trace(ShowIO, "M4760-05: CUBE authentication P4759 ---->", request.ToDebugString());

            // Lazy protocol instance creation and caching till the end of the session.
            session.ProtocolID = request.ProtocolID;

            // The reply echoes the request's protocol id.
            var response = new AuthenticationFrame();
            response.ProtocolID = request.ProtocolID;
            try {
                // Obtain the next frame in the authentication request.
                var protocol = session.Protocol;
                // The first read of session.Protocol creates the driver from the ProtocolID just
                // set; later frames in the session reuse it, so a different id in a later frame
                // does not change the driver.
                response.ProtocolData = protocol
                    .Transact(request.ProtocolData);

                // Disposition 1 is set only on this success path, and 3 only on the exception path
                // below.
                response.Disposition = 1;
                requestdone = protocol.IsCompleted;
            }
            catch (Exception exception) {
                // Any error, including an unsupported protocol id or a failing driver, ends the
                // session and is reported in the reply.
                exception = exception.PreserveStackTrace();
                this.Warning(true,
                    "W4760-12: CUBE authentication HOST error: " + exception.Message,
                    exception);
                response.Disposition = 3;
                response.ErrorMessage = exception.ToSummaryString();
                requestdone = true;
            }

            Trace(ShowIO, "M4760-05: CUBE authentication P4759 <----", response.ToDebugString());
            // The frame is serialized into the reply body created earlier and flushed, completing
            // the reply already handed to the caller.
            AuthenticationSerializer.Serialize(response, output.Body);
            output.Body.Flush();

            // A completed or failed exchange removes the session, so the next message with the
            // same key starts a new session with a new driver.
            if (requestdone) {
                ClearSession(session);
            }
        }


        /// <summary>
        /// Lookup a session from a key value.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private SessionEntry GetSession(RelayMessage input) {
            // The key joins the sender's SAddress and the relay session value with
            // ToSeparatorList, so one sender can hold several sessions at once.
            var sessionkey = new string[] {
                input.Sender.SAddress,
                input.Session.ToString()
            }.ToSeparatorList();
            SessionEntry session;
            lock (_sessions) {
                // Under the lock, concurrent messages with the same key share one entry rather
                // than each creating a driver.
                if (!_sessions.TryGetValue(sessionkey, out session)) {
                    session = new SessionEntry(this, sessionkey);
                    _sessions.Add(sessionkey, session);
                    Trace(ShowSession, "M4765-10: CUBE authentication SESSION " + sessionkey.To20String() + " created.");
                }
            }
            return session;
        }

        /// <summary>
        /// Clears a session from the session table.
        /// </summary>
        /// <param name="session"></param>
        private void ClearSession(SessionEntry session) {
            lock (_sessions) {
                // Remove returns false if the session is already gone, so clearing twice is
                // harmless and traces nothing.
                if (_sessions.Remove(session.SessionKey)) {
                    Trace(ShowSession, "M4765-10: CUBE authentication SESSION " + session.SessionKey.To20String() + " cleared.");
                }
            }
        }



        /// <summary>
        /// Creates an response message from informationi in the input frame.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private RelayMessage CreateResponseMessage(RelayMessage input) {
            // The reply swaps sender and recipient, keeps the session value so the peer can match
            // it, and records the request's timestamp.
            var response = new RelayMessage((RelayStream)null);
            response.Sender = input.Recipient;
            response.Recipient = input.Sender;
            response.RequestTimestamp = input.Timestamp;
            response.Session = input.Session;
            return response;
        }


        /// <summary>
        /// Creates certificate parameters from the client certificate of a ticket.
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns></returns>
        private CertificateParameters GetCertificateParameters(IContingentAccessTicket ticket) {
            var cert = ticket.ClientCertificate;
            var parameters = new CertificateParameters();
            parameters.CertificateType = "X.509";
            // KeyIdentifier is the certificate's key identifier in Base32; CertificateContentKey
            // is the SHA-256 of the raw DER bytes stored next to it.
            parameters.KeyIdentifier = cert.GetKeyIdentifier().ToBase32();
            parameters.CertificateContentKey = cert.RawData.ToSHA256();
            parameters.CertificateContent = cert.RawData;
            parameters.UserName = cert.GetPrincipalName();
            parameters.PublicKeyInfo = cert.GetPublicKey();
            parameters.AlgorithmOID = cert.GetKeyAlgorithm();
            parameters.KeyBitSize = cert.PublicKey.Key.KeySize;
            return parameters;
        }

        /// <summary>
        /// Gets the ticket entry for a ticket.
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns></returns>
        private TicketEntry GetTicketEntry(IContingentAccessTicket ticket) {
            var key = ticket.TicketKey;
            // Lookup and insert share one lock, so concurrent registrations of the same ticket key
            // get one entry and therefore one token.
            lock (_tickets) {
                if (!_tickets.TryGetValue(key, out var entry)) {
                    entry = new TicketEntry(this, ticket);
                    _tickets.Add(key, entry);
                }
                return entry;
            }
        }

        /// <summary>
        /// Per-session state: the driver is created lazily from ProtocolID on the first Protocol
        /// read and kept until ClearSession drops the entry.
        /// </summary>
        class SessionEntry {
            readonly Lazy<IAuthenticationProtocol> _protocol;
            public AuthenticationHost Parent { get; }
            public IAuthenticationProtocol Protocol => _protocol.Value;
            public int ProtocolID { get; set; }
            public string SessionKey { get; }
            public SessionEntry(AuthenticationHost parent, string sessionkey) {
                Parent = parent;
                SessionKey = sessionkey;
                _protocol = new Lazy<IAuthenticationProtocol>(() =>
                    Parent.CreateProtocolDriver(ProtocolID));
            }
        }

        /// <summary>
        /// Links a ticket to its single access token; the first Token read calls CreateAccessToken,
        /// which stores the token in _tokens against this entry so LookupTicket can map it back to
        /// the ticket.
        /// </summary>
        class TicketEntry {
            readonly Lazy<AccessTokenInfo> _token;
            public AuthenticationHost Host { get; }
            public IContingentAccessTicket Ticket { get; }
            public AccessTokenInfo Token => _token.Value;
            public TicketEntry(AuthenticationHost host, IContingentAccessTicket ticket) {
                Host = host;
                Ticket = ticket;
                _token = new Lazy<AccessTokenInfo>(ValidateToken);
            }
            AccessTokenInfo ValidateToken() => Host.CreateAccessToken(this);
        }

    }
}
