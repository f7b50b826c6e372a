/*
 * Keeps a process-wide cache of RSA private keys, indexed by a key identifier byte array taken
 * from each certificate, so a key registered from a certificate can later be rebuilt from the
 * identifier alone. Registration exports the RSA parameters into a per-identifier entry, and
 * lookups rebuild an RSA object from them.
 */
using Common;
using Security.X509;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    public class PrivateKeyManager
    {
        /// <summary>
        /// Uses ByteArrayComparer instead of the default reference equality for arrays.
        /// </summary>
        private readonly Dictionary<Byte[], Entry> _entries = new Dictionary<Byte[], Entry>(new ByteArrayComparer());

        private PrivateKeyManager()
        {
        }

        private static bool ShowWarnings => false;

        public static PrivateKeyManager Instance { get; } = new PrivateKeyManager();

        public static void RegisterPrivateKey(X509Certificate2 c)
        {
            var rsa = c.GetRSAPrivateKey();
            // A certificate without an RSA private key only logs a warning. Registering the same
            // identifier again reuses its entry and overwrites the cached parameters.
            if (rsa != default)
            {
                var keyid = c.GetDORLERIAKeyIdentifier();
                Instance.GetEntry(keyid, createif: true).SetPrivateKey(rsa);
            }
            else Log.Warning("W5073-26: private key type not supported.");
        }

        public T GetPrivateKey<T>(byte[] keyid) where T : class
        {
            // The lookup does not create entries, so an unknown identifier returns null.
            var entry = this.GetEntry(keyid, createif: false);
            if (entry != default) return entry.GetPrivateKey<T>();
            return default;
        }

        private Entry GetEntry(byte[] keyid, bool createif)
        {
            Entry entry;
            // The lock covers both the lookup and the insert, so concurrent registrations of one
            // identifier share a single entry.
            lock (_entries)
                if (_entries.TryGetValue(keyid, out entry) == false && createif)
                {
                    entry = new Entry(keyid);
                    _entries.Add(keyid, entry);
                }
            return entry;
        }

        private class Entry
        {
            private readonly byte[] _keyid;

            private RSAParameters _rsaparams;

            private bool _wascached;

            public Entry(byte[] keyid)
            {
                _keyid = keyid;
            }

            public void SetPrivateKey(RSA pvk)
            {
                try
                {
                    // Fails for keys that do not allow private export. The exception is swallowed,
                    // and because ShowWarnings is false nothing is logged; any earlier parameters
                    // and flag stay in place.
                    _rsaparams = pvk.ExportParameters(includePrivateParameters: true);
                    _wascached = true;
                }
                catch (Exception exc)
                {
                    if (ShowWarnings)
                        Log.CreateWarning().WithHeader($"W5073-28: PFX private-key was not cached: {exc.Message}").WithExceptionData(exc).Submit();
                }
            }

            /// <summary>
            /// Returns a new RSA (the runtime's own; Mono has no RSACng) rebuilt from the cached
            /// parameters on every call, so callers own and may dispose the returned object; T must
            /// be RSA or a base type of it.
            /// </summary>
            public T GetPrivateKey<T>() where T : class
            {
                // For example, T = AsymmetricAlgorithm passes this test, while T =
                // RSACryptoServiceProvider fails and gets null even when parameters are cached.
                if (_wascached && typeof(T).IsAssignableFrom(typeof(RSA)))
                {
                    var rsa = RSA.Create();
                    rsa.ImportParameters(this._rsaparams);
                    return rsa as T;
                }
                return default;
            }
        }
    }
}
