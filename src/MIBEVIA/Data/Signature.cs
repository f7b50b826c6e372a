using System;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
{
    /// <summary>
    /// A signature of a block: its kind, signing time, the signer's key (identifier or credential),
    /// the account selector of account signatures, and the verification data.
    /// </summary>
    public class Signature
    {
        public SignatureKind Kind;
        public DateTime Timestamp;
        public CredentialData SignerPublicKey;
        public byte[] AccountSelector;
        public byte[] VerifyData;

        public override string ToString() => "SIGNATURE(" + Kind + "," + SignerPublicKey + ")";
    }
}
