/*
 * Pairs one signer's signature with its disposition, using the parent subject's public key when
 * the signer gives none and marking that case self-signed.
 */
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security.Store
{
    /// <summary>
    /// Tracks one signer of a subject's certificate, along with its disposition.
    /// </summary>
    internal class SignerEntry
    {
        public Signature Signature { get; }

        public CertificateDisposition Disposition { get; }

        public bool IsActive => Disposition == CertificateDisposition.Active;

        public bool IsSelfSigned { get; }
        protected SubjectEntry Parent { get; }

        public SignerEntry(SubjectEntry parent, Signature signature, CertificateDisposition disposition)
        {
            Parent      = parent;
            Disposition = disposition;
            // A null key on the incoming signature is what marks self-signing, so this is read
            // before the key is filled in below.
            IsSelfSigned = signature.PublicKey == null;
            // A new Signature is built, so the substituted key never touches the caller's
            // instance; parent must be non-null when the key is null.
            this.Signature = new Signature
            {
                PublicKey   = signature.PublicKey ?? this.Parent.Subject.PublicKey,
                TimeCreated = signature.TimeCreated,
                Verifier    = signature.Verifier
            };
        }
    }
}
