/*
 * Relaxed-canonicalization digestor whose hash algorithm is SHA-256.
 */
using System.Security.Cryptography;

using Serialization.MIME.Abstract;

namespace Serialization.MIME.Digestors
{
    class Sha256RelaxedDigestor: RelaxedDigestor
    {
        public Sha256RelaxedDigestor(string key)
            : base(key)
        {
        }

        protected override HashAlgorithm OpenHash() => SHA256.Create();
    }
}
