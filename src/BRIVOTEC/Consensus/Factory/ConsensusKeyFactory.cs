/*
 * Interns consensus keys: every key made from bytes, text, a network address or random data goes
 * through one locked dictionary, so byte arrays the comparer treats as equal give back the same
 * CachedConsensusKey instance. Text is hashed with SHA-256 before the lookup, and the cached
 * instance then records that text as its source.
 */
using System.Collections.Generic;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using Common;

namespace BRIVOTEC.Consensus.Factory
{
    public static class ConsensusKeyFactory
    {
        private class CachedConsensusKey : ConsensusKey
        {
            private string _skey;
            private byte[] _bytes;

            public override byte[] Bytes => _bytes;

            public override string SKey => _skey;

            public CachedConsensusKey(byte[] bytes)
            {
                _bytes = bytes;
            }

            /// <summary>
            /// Mutates the shared cached instance, so the latest FromText call for a given hash
            /// sets SKey, and that SKey is also seen by holders of the key that came from
            /// FromBytes.
            /// </summary>
            public CachedConsensusKey WithSource(string argument)
            {
                _skey = argument;
                return this;
            }
        }

        /// <summary>
        /// Without the comparer, byte[] keys would compare by reference, and a new array holding
        /// the same bytes would never match. Entries are never removed.
        /// </summary>
        static Dictionary<byte[], CachedConsensusKey> _keys = new Dictionary<byte[], CachedConsensusKey>(new ByteArrayComparer());
        public static ConsensusKey FromNetworkAddress(NetworkAddress address)
        {
            return FromBytes(address.BAddress);
        }

        public static ConsensusKey FromText(string digestedtext)
        {
            return GetEntry(digestedtext.ToSHA256()).WithSource(digestedtext);
        }

        public static ConsensusKey FromBytes(byte[] bytes)
        {
            return GetEntry(bytes);
        }

        public static ConsensusKey CreateRandom()
        {
            byte[] keybytes = new byte[32];
            // Creates 32 random bytes from the cryptographic generator; they are interned like any
            // other key.
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(keybytes);
            return FromBytes(keybytes);
        }

        private static CachedConsensusKey GetEntry(byte[] key)
        {
            CachedConsensusKey ckey;

            // The lookup and the Add sit under one lock, so two threads cannot both miss and then
            // Add the same key, which would throw.
            lock (_keys)
            {
                if (!_keys.TryGetValue(key, out ckey))
                {
                    // The caller's array becomes both the dictionary key and the Bytes that the
                    // key exposes.
                    ckey = new CachedConsensusKey(key);
                    _keys.Add(key, ckey);
                }
            }

            return ckey;
        }
    }
}
