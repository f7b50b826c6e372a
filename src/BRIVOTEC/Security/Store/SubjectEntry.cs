using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Store
{
    /// <summary>
    /// What a certificate store knows of one subject: a signer entry per signing key, the latest
    /// one kept. A signer's disabling certificate counts as a reject vote, an active one as an
    /// accept vote.
    /// </summary>
    internal class SubjectEntry
    {
        private readonly Dictionary<string, SignerEntry> _signers = new Dictionary<string, SignerEntry>();

        public CertificateStore Store { get; }

        public Subject Subject { get; }

        public SubjectEntry(CertificateStore store, Subject subject)
        {
            Store = store;
            Subject = subject ?? throw new ArgumentNullException(nameof(subject));
        }

        /// <summary>
        /// The subject with every active signature.
        /// </summary>
        public Certificate Certificate
        {
            get
            {
                lock (_signers)
                {
                    return new Certificate
                    {
                        Disposition = CertificateDisposition.Active,
                        Subject = Subject,
                        Signatures = _signers.Values.Where(e => e.IsActive).Select(e => ToCertificateSignature(e)).ToArray(),
                    };
                }
            }
        }

        public CertificateSubjectStatus Status
        {
            get
            {
                lock (_signers)
                {
                    return new CertificateSubjectStatus
                    {
                        Subject = Subject,
                        NumberOfAcceptVoters = _signers.Values.Count(e => e.IsActive),
                        NumberOfRejectVoters = _signers.Values.Count(e => !e.IsActive),
                        LastTimeSigned = _signers.Values.Select(e => e.Signature.TimeCreated).DefaultIfEmpty().Max(),
                        Signers = _signers.Values.Select(e => e.Signature.PublicKey).ToArray(),
                    };
                }
            }
        }

        /// <summary>
        /// Takes each signature that is newer than the one held for its signer; true when any was.
        /// </summary>
        public bool Register(Certificate certificate)
        {
            bool accepted = false;
            lock (_signers)
            {
                foreach (var signature in certificate.Signatures ?? new Signature[0])
                {
                    var entry = new SignerEntry(this, signature, certificate.Disposition);
                    var keyid = entry.Signature.PublicKey.KeyIdentifier;
                    if (!_signers.TryGetValue(keyid, out var present) || present.Signature.TimeCreated < entry.Signature.TimeCreated)
                    {
                        _signers[keyid] = entry;
                        accepted = true;
                    }
                }
            }
            return accepted;
        }

        /// <summary>
        /// The signature of the signer's key, or null.
        /// </summary>
        public SignerEntry GetSignerEntry(Subject signer)
        {
            lock (_signers)
            {
                _signers.TryGetValue(signer.PublicKey.KeyIdentifier, out var entry);
                return entry;
            }
        }

        public Certificate GetCertificate(CertificateDisposition disposition, Signature signature)
        {
            return new Certificate
            {
                Disposition = disposition,
                Subject = Subject,
                Signatures = new[] { signature },
            };
        }

        public override string ToString() => GetType().Name + "(" + Subject + ")";

        // A self-signature goes out without its key, as it was made.
        private Signature ToCertificateSignature(SignerEntry entry) => new Signature
        {
            PublicKey = entry.IsSelfSigned ? null : entry.Signature.PublicKey,
            TimeCreated = entry.Signature.TimeCreated,
            Verifier = entry.Signature.Verifier,
        };
    }
}
