using System;

using Security.Interfaces;

namespace DORLERIA.Security
{
    /// <summary>
    /// The symmetric key that protects a collection's publications, shared with its participants.
    /// </summary>
    public interface ICollectionProtectionKey
        : ISymmetricKeyHandle
    {
        /// <summary>
        /// Names the key (Base32 of a 20-byte digest of the key material).
        /// </summary>
        string KeyIdentifier { get; }

        string ProtectionAlgorithm { get; }

        /// <summary>
        /// When the key was made; of several keys of a collection the newest is the one in use.
        /// </summary>
        DateTime PublicationTime { get; }
    }
}
