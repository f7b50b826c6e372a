/*
 * Wraps an encoded public key and derives its key identifier on demand as the Base32 form of the
 * SHA-1 hash of the encoded bytes.
 */
using Common;
using BRIVOTEC.Security.Abstract;
using System;

namespace BRIVOTEC.Security.Data
{
    public class RawPublicKeyInfo : CUBEPublicKeyInfo
    {
        readonly Lazy<string> _keyidentifier;

        public override string KeyIdentifier { get => _keyidentifier.Value; }

        public override byte[] Encoded { get; }

        public RawPublicKeyInfo(byte[] encoded)
        {
            Encoded = encoded ?? throw new ArgumentNullException(nameof(encoded));
            // The identifier is computed on first read and then cached, and Lazy's default mode
            // makes that first computation thread-safe.
            _keyidentifier = new Lazy<string>(() => Encoded.ToSHA1().ToBase32());
        }

        public override string ToString() => GetType().Name + "(" + KeyIdentifier.To7String() + ")";
    }
}
