using BRIVOTEC.Security.Abstract;
using System;

namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// Represents the status of a candidate-certificate with regard to security consensus.
    /// </summary>
    public class CertificateSubjectStatus
    {
        /// <summary>
        /// Contains the certificate subject
        /// </summary>
        public Subject Subject;

        /// <summary>
        /// Counts the accept vote.
        /// </summary>
        public int NumberOfAcceptVoters;

        /// <summary>
        /// Counts the reject vote.
        /// </summary>
        public int NumberOfRejectVoters;

        /// <summary>
        /// The last time the certificate was signed for acceptance.
        /// </summary>
        public DateTime LastTimeSigned;

        /// <summary>
        /// Lists the signing public keys.
        /// </summary>
        public CUBEPublicKeyInfo[] Signers;
    }
}
