/*
 * Abstract base for a network address, which derived types fill with its text and byte forms, a
 * network name and a public key.
 */
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Network
{
    public abstract class NetworkAddress
    {
        public abstract string SAddress { get; }

        public abstract byte[] BAddress { get; }

        public abstract string NetworkName { get; }

        public abstract CUBEPublicKeyInfo PublicKey { get; }

        protected NetworkAddress()
        { }
    }
}
