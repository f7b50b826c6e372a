/*
 * Shared engine for the ECAP protocol terminals. Start and Process wrap the subclass hooks
 * StartOverride and ProcessOverride with tracing and warning logs, and Process can return a
 * response held in _queuedresponse instead of processing input. Outgoing messages are built by
 * Construct, which puts a fresh outgoing sequence element first and encrypts all elements into one
 * ProtectedElement. Incoming elements go through Validate, which unwraps protected elements,
 * accepts certificates and selectors by state, verifies the implicit signature through IAP2 and
 * checks the incoming sequence number. Most branches test the type of State, and SetRemote and
 * Validate advance it, so elements and calls must arrive in protocol order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.ECAP.Elements;
using Security.ECAP.Implementation;
using Security.ECAP.Messages;
using Security.ECAP.States;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Principals;

namespace Security.ECAP
{
    [IncludeType(typeof(ECAPMessageExtensions))]
    internal abstract class ECAProtocolBase : ECAProtocol0Z, ISecurityProtocolTerminal, IServiceProvider
    {
        /// <summary>
        /// Remote principal, assigned only by SetRemote once a certificate is accepted; Validate
        /// reads its public key to verify the implicit signature, so a signature cannot be checked
        /// before a certificate has set it.
        /// </summary>
        ISecurityPrincipal _rp;
        /// <summary>
        /// Handed out by the next Process(null) call and cleared at once, so each queued response
        /// is returned a single time.
        /// </summary>
        protected object _queuedresponse;
        /// <summary>
        /// Attempt counter read and incremented by ShouldAllowRetry.
        /// </summary>
        int _retry = 0;
        /// <summary>
        /// Number for the next outgoing SequenceElement; CreateSequence returns it and then
        /// increments it.
        /// </summary>
        long _outseq = 0;
        /// <summary>
        /// Number the next incoming SequenceElement must carry; ValidateSequence increments it
        /// after each match.
        /// </summary>
        long _inseq = 0;

        public override ISecurityPrincipal Local => SP.GetService<ISecurityPrincipal>();

        public override ISecurityPrincipal Remote => _rp;

        public override object Identifier => this;

        /// <summary>
        /// Interactive states that are neither CanSetActivationCode nor CanSetPassword, like any
        /// state not listed here, fall through to unspecified with a trace.
        /// </summary>
        public override SecurityProtocolDisposition Disposition
        {
            get
            {
                if (State is Initial)
                    return SecurityProtocolDisposition.initial;
                if (State is Ready)
                    return SecurityProtocolDisposition.ready;
                if (State is Pending)
                    return SecurityProtocolDisposition.pending;
                if (State is Interactive)
                {
                    if (State is CanSetActivationCode)
                        return SecurityProtocolDisposition.activation;
                    if (State is CanSetPassword)
                        return SecurityProtocolDisposition.password;
                }
                Trace($"state [{State.GetType().Name}] unknown disposition.");
                return SecurityProtocolDisposition.unspecified;
            }
        }

        public ISecurityProtocolSerializer ProtectionSerializer { get; set; }

        public ISecurityProtocolSerializer SignatureSerializer { get; set; }

        public IEnumerable<object> ValidatedElements { get; private set; }

        public override Key R1 { get; protected set; }

        public override Key R2 { get; protected set; }

        public override sealed Key Secret { get; protected set; }

        protected override long SequenceInput => _inseq;

        protected override long SequenceOutput => _outseq;

        protected override IServiceProvider SP { get; }

        public override sealed byte[] Tweak { get; set; }

        /// <summary>
        /// Both serializers default to BER and the tweak comes from settings; the public setters
        /// let callers replace them after construction, but protection and signing must match the
        /// peer's choice.
        /// </summary>
        protected ECAProtocolBase(IServiceProvider principal, ProtocolState initialstate) : base(initialstate)
        {
            SP = principal;
            ProtectionSerializer = new ECAPBERSerializer();
            SignatureSerializer = new ECAPBERSerializer();
            Tweak = ECAProtocolSettings.AuthenticationProtectionTweak;
        }

        public override object Start()
        {
            try
            {
                var m = StartOverride();
                TraceSend(m);
                return m;
            }
            catch (Exception e)
            {
                if (Verbose)
                    Log.CreateWarning()
                        .WithEventCode(this)
                        .WithHeader("[{0}] protocol error:\n{1}", GetType().Name, e.ToSummaryString())
                        .WithExceptionData(e)
                        .Submit();

                throw;
            }
        }

        /// <summary>
        /// A null message with a queued response returns that response untraced and skips
        /// ProcessOverride; a null message with nothing queued still goes to ProcessOverride. A
        /// null result means nothing needs to be sent.
        /// </summary>
        public override object Process(object m)
        {
            if (WasDisposed)
                throw new System.ObjectDisposedException(GetType().FullName);
            try
            {
                if (m == null && _queuedresponse != null)
                {
                    m = _queuedresponse;
                    _queuedresponse = null;
                }
                else
                {
                    TraceReceive(m);
                    m = ProcessOverride(m);

                    if (m != null)
                        TraceSend(m);
                }
                return m;
            }
            catch (Exception e)
            {
                if (Verbose)
                    Log.CreateWarning()
                        .WithEventCode(this)
                        .WithHeader($"E3561-09: ECAP protocol [{this}] error:\n{e.ToSummaryString()}")
                        .WithExceptionData(e)
                        .Submit();

                throw;
            }
        }

        /// <summary>
        /// Looks a result up by member name through reflection, walking from the runtime type
        /// toward ECAProtocolBase and at each level matching only members declared by that type. A
        /// derived member therefore hides a base member of the same name. For example, "S2" on a
        /// client is found on ECAProtocolClient at the first step. An unknown key is reported
        /// against ECAProtocolBase, the last type examined.
        /// </summary>
        public override object GetResult(string key)
        {
            FieldOrPropertyMember accessor = null;
            Type type = GetType();
            while (true)
            {
                accessor = type.GetDataMembers()
                    .Where(m => m.Name == key)
                    .Where(m => m.Info.DeclaringType == type)
                    .FirstOrDefault();

                if (accessor != null || type == typeof(ECAProtocolBase))
                    break;

                type = type.BaseType;
            }

            if (accessor == null)
                throw new ArgumentException($"E2532-01: protocol [{type.Name}] does not support result {key.Quote()}.");

            return accessor.GetValue(this);
        }

        /// <summary>
        /// Terminals that can open an exchange override this hook; others reject Start here.
        /// </summary>
        protected virtual object StartOverride()
        {
            throw new InvalidOperationException($"E2765-11: ECAP protocol [{GetType().Name}] does not support the initator role.");
        }

        /// <summary>
        /// Fallback for messages the current state cannot handle; it always throws. For Error and
        /// Status it includes the first SecurityReason, which is printed empty when there is none.
        /// </summary>
        protected virtual object ProcessOverride(object m)
        {
            var msg = $"E2042-11: security protocol [{GetType().Name}] error";
            SecurityReason reason;
            if (m is Error error)
            {
                reason = error.Elements.OfType<SecurityReason>().FirstOrDefault();
                msg = $"{msg}: remote error [{reason}].";
            }
            else if (m is Status status)
            {
                reason = status.Elements.OfType<SecurityReason>().FirstOrDefault();
                msg = $"{msg}: remote status [{reason}].";
            }
            else
            {
                msg = $"{msg}: failed to process [{m}] in state [{State}].";
            }
            throw new SecurityProtocolException(msg);
        }

        /// <summary>
        /// Returns SP itself when the requested type is assignable from SP's runtime type;
        /// otherwise it asks SP to resolve the service.
        /// </summary>
        public object GetService(Type type)
        {
            if (type.IsAssignableFrom(SP.GetType()))
            {
                return SP;
            }
            else
            {
                return SP.GetService(type);
            }
        }

        /// <summary>
        /// True for the first three calls (counter values 0, 1 and 2) and false afterwards; the
        /// counter keeps growing and is never reset here.
        /// </summary>
        protected bool ShouldAllowRetry()
        {
            return _retry++ < 3;
        }

        protected Key GetCertificatePrivateKey()
        {
            var ks = this.GetService<ICertificateKey>();
            var key = ks.GetKey();

            return key;
        }

        /// <summary>
        /// Lazily replaces each ProtectedElement by its decrypted contents and keeps the order.
        /// Elements inside a decrypted collection are yielded as they are and not unwrapped again.
        /// Because it is lazy, decryption happens while Validate iterates, after state changes made
        /// for earlier elements.
        /// </summary>
        private IEnumerable<object> ReadElements(IEnumerable<object> c)
        {
            foreach (var e in c)
            {
                if (e is ProtectedElement pe)
                {
                    foreach (var u in UnProtectElements(pe))
                    {
                        yield return u;
                    }
                }
                else
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// AcceptCertificate states load the encoded certificate and make it the remote principal.
        /// AllowCertificate states let the element through without loading it. Any other state
        /// rejects it.
        /// </summary>
        protected void ValidateRemoteCertificate(CertificateElement cert)
        {
            if (State is AcceptCertificate)
            {
                var remote = this.GetService<IPrincipalCertificates>().LoadCertificate(cert.EncodedCertificate, this);
                SetRemote(remote);
            }
            else if (State is AllowCertificate)
            {
                // allow certificate
            }
            else
            {
                throw new SecurityProtocolException($"certificate element is not allowed in {State}.");
            }
        }

        /// <summary>
        /// Moves ClientStarted to ClientPeerSet and ServerProcessResponse to ServerPeerSet; these
        /// are the states in which Validate verifies an implicit signature, so the certificate must
        /// precede the signature.
        /// </summary>
        private void SetRemote(ISecurityPrincipal remote)
        {
            if (State is ClientStarted)
            {
                _rp = remote;
                SetState(new ClientPeerSet());
            }
            else if (State is ServerProcessResponse)
            {
                _rp = remote;
                SetState(new ServerPeerSet());
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Packs the elements into one ElementCollection, serializes it with ProtectionSerializer
        /// and encrypts it with Protection; UnProtectElements reverses these steps and needs the
        /// same serializer.
        /// </summary>
        protected Element ProtectElements(IEnumerable<object> c)
        {
            Trace($"protect {c.Select(e => e.GetType().Name.SQLIDQuote()).ToSeparatorList()} ...");

            var collection = new ElementCollection();
            collection.Elements.AddRange(c);

            var cek = ProtectionSerializer.Serialize(collection);
            var rap = Protection.Protect(cek);

            return new ProtectedElement()
            {
                EncipheredContent = rap
            };
        }

        protected IEnumerable<object> UnProtectElements(ProtectedElement c)
        {
            var cek = Protection.UnProtect(c.EncipheredContent);
            var decoded = (ElementCollection)ProtectionSerializer.Deserialize(cek);

            return decoded.Elements;
        }

        /// <summary>
        /// Signs the concatenated SignatureSerializer encodings of the plain elements, not the
        /// encrypted form. The state chooses the operation: ServerCommitmentOK creates a challenge,
        /// and ClientResponsePrepare creates a response bound to the challenge signature s2. A
        /// missing certificate private key raises PrivateKeyRequiredException.
        /// </summary>
        protected byte[] SignElements(Key r1, IEnumerable<object> c, Key r2, byte[] s2)
        {
            Trace($"sign {c.Select(e => e.GetType().Name.SQLIDQuote()).ToSeparatorList()} ...");

            byte[] signature;

            var certkey = GetCertificatePrivateKey() ?? throw new PrivateKeyRequiredException("E2197-15: ECAP private key required.");
            var ap2 = this.GetService<IAP2>();
            var tbs = GetToBeSigned(c);

            if (State is ServerCommitmentOK)
            {
                signature = ap2.CreateChallenge(r1, certkey, tbs, r2);
            }
            else if (State is ClientResponsePrepare)
            {
                signature = ap2.CreateResponse(r1, r2, certkey, tbs, s2);
            }
            else
            {
                throw new InvalidOperationException($"E2197-16: ECAP unable to sign in state [{State}].");
            }
            return signature;
        }

        /// <summary>
        /// Processes elements in order and collects the ones that are later signed or read into
        /// ValidatedElements. Selectors and the signature itself are left out. It returns the raw
        /// implicit signature it verified, or null when there was none; s2 is the challenge
        /// signature that a response is checked against.
        /// </summary>
        protected byte[] Validate(IEnumerable<object> elements, byte[] s2 = null)
        {
            var validated = new List<object>();
            byte[] S2R = null;
            SequenceElement sequence = null;

            foreach (var element in ReadElements(elements))
            {
                // Once the state is a NoItemsAfter state, any further element is rejected.
                if (State is NoItemsAfter)
                {
                    throw new SecurityProtocolException("E2071-01: ECAP unexpected element after implicit signature.");
                }
                // The sequence element is not matched by the branches below, so it also lands in
                // the validated list and is covered by the signature.
                if (element is SequenceElement)
                {
                    if (sequence != null)
                    {
                        throw new SecurityProtocolException("E2071-02: ECAP multiple sequence elements.");
                    }
                    sequence = (SequenceElement)element;
                }
                if (element is ImplicitSignature sig)
                {
                    // The signed bytes cover only the elements accepted before the signature, in
                    // arrival order.
                    var tbs = GetToBeSigned(validated);
                    var S2I = sig.RawData;

                    if (State is ClientPeerSet)
                    {
                        var verified = this.GetService<IAP2>().VerifyChallenge(R1, R2, _rp.GetPublicKey(), tbs, S2I);
                        S2R = S2I;

                        if (verified == false)
                            throw new Exception("TODO: unexpected exception, expected [VerifyChallenge] to throw.");

                        Trace("implicit signature on CHALLENGE is OK.");
                        SetState(new ClientPeerChallengeOK());
                    }
                    else if (State is ServerPeerSet)
                    {
                        this.GetService<IAP2>().VerifyResponse(R1, R2, _rp.GetPublicKey(), tbs, s2, S2I);
                        S2R = S2I;

                        Trace("implicit signature on RESPONSE is OK.");
                        SetState(new ServerPeerResponseOK());
                    }
                    else
                    {
                        throw new SecurityProtocolException($"E2071-03: ECAP implict signature cannot be processed in state [{State}].");
                    }
                }
                else if (element is CertificateElement cert)
                {
                    ValidateRemoteCertificate(cert);
                    validated.Add(element);
                }
                else if (element is ProtectionSelectorElement selector)
                {
                    // Selectors take effect here only for a starting server; the client reads them
                    // from the Challenge in ProcessChallenge before calling Validate, so they are
                    // skipped here.
                    if (State is ServerStarted)
                    {
                        ProcessProtectionSelector(selector);
                    }
                    else if (State is ClientStarted)
                    {
                        // OK.
                    }
                    else
                    {
                        throw new SecurityProtocolException($"R3231-16: ECAP instance [{this}] selector was not accepted in state [{State}].");
                    }
                }
                else
                {
                    // queue all other elements for verification
                    validated.Add(element);
                }
            }

            // An initial commitment must not carry a sequence element; one numbered 0 is
            // synthesized and checked below against _inseq, which starts at 0.
            if (State is ServerStarted)
            {
                if (sequence == null)
                {
                    sequence = new SequenceElement() { Number = 0 };
                }
                else
                {
                    throw new SecurityProtocolException("E2071-04: ECAP sequence number unexpected on initial commit.");
                }
            }

            // After the loop, AcceptValidation states check the sequence number.
            // ServerProcessResponse still means no certificate arrived, ClientTicketProcess is
            // left to the subclass, and any other state means the implicit signature was missing.
            if (State is AcceptValidation)
            {
                ValidateSequence(sequence);
            }
            else if (State is ServerProcessResponse)
            {
                throw new SecurityProtocolException("E2071-05: ECAP missing peer certificate in RESPONSE message.");
            }
            else if (State is ClientTicketProcess)
            {
                // Handled, in the context of the overriding protocol!
            }
            else
            {
                throw new SecurityProtocolException($"E2071-06: ECAP missing implicit signature in state [{State}].");
            }

            // Set only when validation succeeds, so a failed call leaves the previous collection
            // in place.
            ValidatedElements = validated;
            return S2R;
        }

        /// <summary>
        /// Requires exactly the expected number. With _inseq at 1, Number 1 passes and advances it
        /// to 2, while a repeated 0 or a skipped 2 is rejected.
        /// </summary>
        private void ValidateSequence(SequenceElement sequence)
        {
            if (sequence == null)
            {
                throw new SecurityProtocolException($"E2641-13: sequence number missing in state {State}.");
            }
            if (sequence.Number != _inseq)
            {
                throw new SecurityProtocolException("E2641-14: sequence out of order.");
            }

            ++_inseq;
        }

        /// <summary>
        /// Serialized elements are concatenated with no separators or lengths, so the order of c
        /// decides the signed bytes.
        /// </summary>
        private byte[] GetToBeSigned(IEnumerable<object> c)
        {
            var stream = new MemoryStream();
            foreach (var e in c)
            {
                stream.Write(SignatureSerializer.Serialize(e));
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Creates the message through its parameterless constructor. It consumes one outgoing
        /// sequence number and encrypts that number and the elements into a single
        /// ProtectedElement.
        /// </summary>
        protected Message Construct(Type type, params object[] elements)
        {
            var protectables = new List<object>();

            protectables.Add(CreateSequence());
            protectables.AddRange(elements);

            var message = (Message)Activator.CreateInstance(type);
            message.Elements.Add(ProtectElements(protectables));

            return message;
        }

        /// <summary>
        /// Returns the current number and then increments it: the first call yields 0 and the next
        /// yields 1.
        /// </summary>
        protected SequenceElement CreateSequence()
        {
            var element = new SequenceElement() { Number = _outseq };
            ++_outseq;
            return element;
        }

        /// <summary>
        /// Error carrying a single reason, which base ProcessOverride reports when it receives one.
        /// </summary>
        protected Error CreateError(SecurityReason reason)
        {
            var e = new Error();
            e.Elements.Add(reason);
            return e;
        }

        /// <summary>
        /// Status carrying a single reason, reported the same way as an Error.
        /// </summary>
        protected Status CreateStatus(SecurityReason reason)
        {
            var e = new Status();
            e.Elements.Add(reason);
            return e;
        }
    }
}
