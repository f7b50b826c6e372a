using System.Numerics;

using Security.Foundation;
using Security.Serialization;

namespace Security.KeyStores.Managed
{
    /// <summary>
    /// Elliptic curve key of the managed key store: a public point, with the private scalar where the
    /// key has it; the key identifier is computed from the public point.
    /// </summary>
    internal class ECKeyObject : KeyObject
    {
        public ECDomainParameters Domain { get; }

        /// <summary>
        /// The private scalar, in the group of the domain; null for a public key.
        /// </summary>
        public FieldElement Private { get; private set; }

        public ECPoint Public { get; }

        public override bool HasPrivate => Private != null;

        public override int BitLength => Domain.LBits;

        /// <summary>
        /// A private key; its public point is computed unless given.
        /// </summary>
        public ECKeyObject(ECManagedKeyStore store, BigInteger d, ECPoint q = null) : base(store)
        {
            Domain = store.Domain;
            Private = new FieldElement(Domain.Group, d);
            Public = q ?? (BigInteger)Private * Domain.G;
            KeyID = Public.ComputeKeyIdentifier();
        }

        /// <summary>
        /// A public key.
        /// </summary>
        public ECKeyObject(ECManagedKeyStore store, ECPoint q) : base(store)
        {
            Domain = store.Domain;
            Public = q;
            KeyID = Public.ComputeKeyIdentifier();
        }

        public override Key GetKey()
        {
            return new Key
            {
                ID = KeyID,
                HasPrivate = HasPrivate,
                RawData = Public.Compress(false),
            };
        }

        protected override byte[] ExportPublic()
        {
            return Public.Compress(false);
        }

        /// <summary>
        /// RFC 5915 encoding, protected where the store has a privacy protection.
        /// </summary>
        protected override byte[] ExportPrivate()
        {
            byte[] encoded = Rfc5915Encoding.EncodePrivateKey(Domain.OID, BigIntegerEncoding.EncodeOctetString(Private), Public.Compress(false));
            var protection = Store.PrivacyProtection;
            return protection == null ? encoded : protection.Protect(encoded);
        }

        /// <summary>
        /// Another object of the same key gives this one its private part, where this one lacks it.
        /// </summary>
        public override void Merge(KeyObject oseo)
        {
            if (ReferenceEquals(oseo, this))
            {
                return;
            }
            if (!HasPrivate && (oseo is ECKeyObject other) && other.HasPrivate)
            {
                Private = other.Private;
            }
        }
    }
}
