using Security.P4536;
using Security.P4536.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// What a group member certificate published for the acting user gives: the certificate and the group's
    /// collection protection key.
    /// </summary>
    public interface IGroupMemberStatus
    {
        GroupMemberDisposition Disposition { get; }

        /// <summary>
        /// True when the collection protection key is at hand.
        /// </summary>
        bool IsAvailable { get; }

        ICollectionProtectionKey CPK { get; }

        /// <summary>
        /// <see cref="CPK"/> as a key set; empty without one.
        /// </summary>
        CollectionProtectionKeySet ProtectionKeys { get; }

        /// <summary>
        /// The decoded group member certificate.
        /// </summary>
        GroupCertificateData Data { get; }

        /// <summary>
        /// The group member certificate as published.
        /// </summary>
        byte[] EncodedGMC { get; }
    }
}
