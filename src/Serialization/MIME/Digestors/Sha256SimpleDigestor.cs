/*
 * Simple-canonicalization digestor whose hash algorithm is SHA-256.
 */
using System.Security.Cryptography;

using Serialization.MIME.Abstract;

namespace Serialization.MIME.Digestors
{
    class Sha256SimpleDigestor: SimpleDigestor
    {
        public Sha256SimpleDigestor(string key)
            : base(key)
        {
        }

        protected override HashAlgorithm OpenHash() => SHA256.Create();
    }
}
