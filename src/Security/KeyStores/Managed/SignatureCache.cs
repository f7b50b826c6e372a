using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Security.KeyStores.Managed
{
    /// <summary>
    /// Remembers whether a given list of key blobs validated, keyed by the SHA-256 of their
    /// length-prefixed concatenation.
    /// </summary>
    internal class SignatureCache
    {
        private readonly Dictionary<byte[], bool> _cache = new Dictionary<byte[], bool>(new ByteArrayComparer());
        public bool TryGetValidationResult(out bool result, params byte[][] keylist)
        {
            // Returns false when this exact key list has not been recorded yet.
            return _cache.TryGetValue(DigestKeyList(keylist), out result);
        }
        public void SetValidationResult(bool result, params byte[][] keylist)
        {
            var digest = DigestKeyList(keylist);
            // The first recorded result for a key list wins; later calls never overwrite it.
            if (!_cache.ContainsKey(digest))
            {
                _cache.Add(digest, result);
            }
        }
        private byte[] DigestKeyList(IEnumerable<byte[]> keylist)
        {
            var m = new MemoryStream();
            // Each key is prefixed with its length, so different splits of the same bytes map
            // to different entries.
            foreach (var b in keylist)
            {
                m.Write(BitConverter.GetBytes(b.Length));
                m.Write(b);
            }
            return m.ToArray().ToSHA256();
        }
    }
}
