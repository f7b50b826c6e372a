using System.Threading.Tasks;

using DORLERIA.Security.Collections;
using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// The protection key of one collection, shared with its participants through the repository.
    /// </summary>
    public interface ICollectionSecurity
    {
        /// <summary>
        /// The newest key found; null until one is acquired.
        /// </summary>
        ICollectionProtectionKey CPK { get; }

        ParticipantCollection Participants { get; }

        /// <summary>
        /// Finds the key in the repository; with <paramref name="allowcreate"/> a new one is made and published
        /// when none is found.
        /// </summary>
        Task<CollectionSecurityStatus> AcquireProtectionKey(bool allowcreate);

        /// <summary>
        /// Every key found for the collection.
        /// </summary>
        Task<CollectionProtectionKeySet> GetProtectionKeys();

        /// <summary>
        /// Publishes the key again when the participants have changed.
        /// </summary>
        Task<CollectionSecurityStatus> Update();
    }
}
