using System;
using System.Security.Cryptography;

using Security.Interfaces;

namespace Security.Protection
{
    /// <summary>
    /// Base of the block cipher protections: block and key sizes, key material from the argument of SetKey,
    /// and random initialization vectors.
    /// </summary>
    public abstract class ProtectionBase
    {
        /// <summary>
        /// Cipher block size in bytes.
        /// </summary>
        public abstract int BlockSize { get; }

        /// <summary>
        /// Key length in bytes.
        /// </summary>
        public abstract int KeyLength { get; }

        /// <summary>
        /// Key material from a SetKey argument: the bytes themselves, a symmetric key handle or a key secret.
        /// </summary>
        /// <exception cref="ArgumentException">no key material in the argument.</exception>
        protected byte[] GetKeyFromArgument(object argument)
        {
            byte[] key;
            switch (argument)
            {
                case byte[] bytes: key = bytes; break;
                case ISymmetricKeyHandle handle: key = handle.GetKey(); break;
                case IEncryptionKeySecret secret: key = secret.GetSymmetricKey(); break;
                case null: throw new ArgumentNullException(nameof(argument), "E2290-01: protection key required.");
                default: throw new ArgumentException($"E2290-02: protection [{GetType().Name}] cannot take a key from [{argument.GetType().Name}].");
            }
            if ((key == null) || (key.Length == 0))
            {
                throw new ArgumentException($"E2290-03: protection [{GetType().Name}] key material is empty.");
            }
            return key;
        }

        /// <summary>
        /// A random initialization vector of one block.
        /// </summary>
        protected byte[] GenerateRandomIV()
        {
            byte[] iv = new byte[BlockSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }
            return iv;
        }
    }
}
