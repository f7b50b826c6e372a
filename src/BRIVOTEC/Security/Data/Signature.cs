using System;
using Common;
using BRIVOTEC.Security.Abstract;
using Serialization.BER.Attributes;

namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// A 'signature' that computed over a nonce issued by a signer.
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// The public key associated with this signature (can differ from subject public key if this one is a secondary signer).
        /// </summary>
        [BEROrdinal(0)]
        public CUBEPublicKeyInfo PublicKey;

        /// <summary>
        /// The time this signature was made.
        /// </summary>
        [BEROrdinal(1)]
        public DateTime TimeCreated;

        /// <summary>
        /// Contains the verify data computed over the concatenated values subject-public-key, network-name and date-stamp with the nonce.
        /// </summary>
        [BEROrdinal(2)]
        public byte[] Verifier;
    }
}
