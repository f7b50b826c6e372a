using System.Collections.Generic;
using System.Threading.Tasks;

using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// The protection of one publication: a content key shared with its participants, stored as a cryptogram in
    /// repositories, that protects and unprotects the publication's content.
    /// </summary>
    public interface IPublicationProtection
    {
        /// <summary>
        /// The key of the cryptogram once it was pushed or pulled.
        /// </summary>
        byte[] CryptogramContentKey { get; }

        /// <summary>
        /// True once the content key is at hand.
        /// </summary>
        bool IsAvailable { get; }

        string KeyIdentifier { get; }

        /// <summary>
        /// The repositories that hold the cryptogram.
        /// </summary>
        IEnumerable<string> Locations { get; }

        Task AddParticipants(params ISecurityContext[] participants);

        Task<byte[]> ProtectContent(byte[] plaintext);

        Task<byte[]> UnProtectContent(byte[] ciphertext);

        /// <summary>
        /// Stores the cryptogram in <paramref name="repository"/> and returns its content key.
        /// </summary>
        Task<byte[]> Push(IRepositoryLocator repository);

        /// <summary>
        /// Fetches the cryptogram of <paramref name="contentkey"/> from <paramref name="repository"/> and opens it.
        /// </summary>
        Task Pull(IRepositoryLocator repository, byte[] contentkey);
    }
}
