using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Exceptions;
using MIBEVIA.Security;

namespace MIBEVIA.Services.Abstract
{
    /// <summary>
    /// One minter request (a flow: JOIN, MINT, CONSUME or INQUIRE): the account that signed it,
    /// the time it is handled at, and the minter's own signatures over block keys.
    /// </summary>
    public class MinterContext
    {
        private List<Signature> _signatures;

        public MinterService Service { get; }

        public string FlowName { get; set; }

        /// <summary>
        /// The time of this request; the minter's signatures and ledger records carry it.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// The account's signature among the request's signatures (null without one).
        /// </summary>
        public Signature AccountSignature { get; private set; }

        public ICredential AccountCredential { get; private set; }

        public byte[] AccountSelector => AccountSignature?.AccountSelector;

        public byte[] AccountIdentifier { get; private set; }

        /// <summary>
        /// The account's key into the consensus ledger.
        /// </summary>
        public byte[] AccountAnchor { get; private set; }

        public Exception Error { get; private set; }

        public MinterContext(MinterService service, string flowname)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            FlowName = flowname;
            Timestamp = UniqueTimeSource.GetUniqueTime();
        }

        /// <summary>
        /// Takes the request's signatures and, from its account signature, the account's
        /// credential, identifier and ledger key.
        /// </summary>
        public void SetSignatures(IEnumerable<Signature> signatures)
        {
            _signatures = signatures?.ToList() ?? new List<Signature>();

            AccountSignature = _signatures.FirstOrDefault(s => s.Kind == SignatureKind.Account);

            // A coin inquiry (MELT without a next block, as a receiver asks before it takes the coin) is signed by no
            // account; every other flow needs the account's signature.
            if (AccountSignature == null && FlowName == "MELT")
                return;

            if (AccountSignature == null)
                throw new SignatureException("E5062-35: account signature missing.");

            AccountCredential = GetCredential(AccountSignature);
            AccountIdentifier = AccountComputations.ComputeAccountIdentifier(
                Service.SchemeURI, AccountCredential.KeyIdentifier, AccountSignature.AccountSelector);
            AccountAnchor = AccountComputations.GetAccountConsensusKey(
                AccountIdentifier, ConsensusKeyUsage.Registration);
        }

        /// <summary>
        /// TRUE if the account's signature is valid for <paramref name="blockkey"/>.
        /// </summary>
        public bool VerifyAccountSignature(byte[] blockkey)
        {
            if (AccountSignature == null)
                throw new InvalidOperationException("E5062-36: signatures not set.");

            return new SignatureFormatter()
                .WithScheme(Service.Scheme)
                .WithBlockKey(blockkey)
                .WithAccountSelector(AccountSignature.AccountSelector)
                .VerifySignature(AccountCredential, AccountSignature);
        }

        /// <summary>
        /// The minter's signature of <paramref name="kind"/> over <paramref name="blockkey"/>
        /// (a transition also binds the digest of vouchers), at <see cref="Timestamp"/>.
        /// </summary>
        public Signature ComputeMinterSignature(byte[] blockkey, SignatureKind kind, byte[] digestofvouchers = null)
        {
            return new SignatureFormatter()
                .WithScheme(Service.Scheme)
                .WithBlockKey(blockkey)
                .WithDigestOfVouchers(digestofvouchers)
                .WithTimestamp(Timestamp)
                .ComputeSignature(Service.Credential, kind);
        }

        public void SetFailed(Exception fault)
        {
            Error = fault;
            Log.Create(LogSeverity.warning)
                .WithHeader("W5062-37: VX minter " + FlowName + " failed: " + fault?.Message)
                .Submit();
        }

        public void ReportMessage(string message)
        {
            Log.Create(LogSeverity.trace)
                .WithHeader("[" + FlowName + "] " + message)
                .Submit();
        }

        /// <summary>
        /// A signer given by its certificate is taken as given; one given by its key identifier
        /// is looked up at the scheme.
        /// </summary>
        private ICredential GetCredential(Signature signature)
        {
            if (signature.SignerPublicKey is Data.Credentials.SubjectKeyIdentifierData keydata)
                return Service.Scheme.LookupCredential(keydata.KeyIdentifier).Result
                    ?? throw new SignatureException("E5062-38: account credential not found.");
            return SecurityConverter.GetCredential(signature.SignerPublicKey);
        }

        public override string ToString() => GetType().Name + "(" + FlowName + ")";
    }
}
