using Security.Interfaces;

namespace Security.Protection
{
    /// <summary>
    /// A keyed block cipher protection: protects messages, and enciphers single blocks (counters) for the
    /// protections and streams built on it.
    /// </summary>
    public interface IProtocolProtection : ISecurityProtocolProtectionSetup
    {
        int BlockSize { get; }

        /// <summary>
        /// Enciphers one block with the key, without chaining.
        /// </summary>
        byte[] EncryptBlock(byte[] block);

        /// <summary>
        /// The initialization vector of the next protected message.
        /// </summary>
        void SetIV(byte[] iv);
    }
}
