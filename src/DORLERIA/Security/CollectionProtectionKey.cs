using System;
using System.Security.Cryptography;

using Common;

using DORLERIA.Security.Data;

namespace DORLERIA.Security
{
    /// <summary>
    /// A collection protection key (CPK): a random AES key, carried to each participant in a cryptogram
    /// (<see cref="CryptogramContent"/>) wrapped for the participant's certificate.
    /// </summary>
    public class CollectionProtectionKey
        : ICollectionProtectionKey
    {
        /// <summary>
        /// The protection the key is made for (<see cref="global::Security.Protection.Aes3424Protection"/>).
        /// </summary>
        public const string DefaultProtectionAlgorithm = "AES3424";

        /// <summary>
        /// Key length in bytes.
        /// </summary>
        public const int KeyLength = 32;

        private readonly byte[] _key;

        public string KeyIdentifier { get; }

        public string ProtectionAlgorithm { get; }

        public DateTime PublicationTime { get; set; }

        private CollectionProtectionKey(string algorithm, byte[] key)
        {
            ProtectionAlgorithm = algorithm;
            _key = key;
            KeyIdentifier = key.ToSHA1().ToBase32();
        }

        public override string ToString() => GetType().Name + "(" + DigestFormatter.To20String(KeyIdentifier) + ")";

        /// <summary>
        /// A new random key, published now.
        /// </summary>
        public static CollectionProtectionKey CreateNew()
        {
            byte[] key = new byte[KeyLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }
            return new CollectionProtectionKey(DefaultProtectionAlgorithm, key) { PublicationTime = DateTime.UtcNow };
        }

        /// <summary>
        /// The key of an opened cryptogram.
        /// </summary>
        public static CollectionProtectionKey Load(CryptogramContent cryptogram)
        {
            if (cryptogram == null)
                throw new ArgumentNullException(nameof(cryptogram));
            if (cryptogram.Algorithm != DefaultProtectionAlgorithm)
                throw new NotSupportedException("E4441-15: collection protection algorithm " + cryptogram.Algorithm.Quote() + " was not supported.");
            if (cryptogram.KeyMaterial == null || cryptogram.KeyMaterial.Length == 0)
                throw new ArgumentException("E4441-16: collection protection key material missing.");
            return new CollectionProtectionKey(cryptogram.Algorithm, cryptogram.KeyMaterial.CloneBuffer());
        }

        public byte[] GetKeyMaterial() => _key.CloneBuffer();

        byte[] global::Security.Interfaces.ISymmetricKeyHandle.GetKey() => GetKeyMaterial();
    }
}
