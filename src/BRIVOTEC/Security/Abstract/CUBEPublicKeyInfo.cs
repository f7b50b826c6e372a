namespace BRIVOTEC.Security.Abstract {
    using Common;
    using System.Security.Cryptography;

    /// <summary>
    /// This is the abstract class that handles the public key information class type.
    /// </summary>
    [ObjectDebugCompact]
    public abstract class CUBEPublicKeyInfo
    {
        /// <summary>
        /// This retrieves the encoded public key information.
        /// </summary>
        public abstract byte[] Encoded { get; }
        /// <summary>
        /// Each subclass defines how its identifier is formed as text.
        /// </summary>
        public abstract string KeyIdentifier { get; }
        /// <summary>
        /// The defaults below mean no key object and no private key unless a subclass overrides
        /// them.
        /// </summary>
        public virtual AsymmetricAlgorithm KeyObject { get => null; }
        public virtual bool HasPrivateKey { get => false; }

        protected CUBEPublicKeyInfo() : base() { }
    }
}
