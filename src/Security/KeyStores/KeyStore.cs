using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Common;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Passwords;
using Security.Methods.Asymmetric;
using Security.Methods.Passwords;

namespace Security.KeyStores
{
    /// <summary>
    /// Base of the key stores: keeps the key objects by identifier and label, loads them from the
    /// catalog when opened, and writes the changes made during a method back to the catalog when the
    /// outermost <see cref="MethodContext"/> ends. With a password (or a protection factory) private keys
    /// are kept protected, and with outer protection the whole catalog.
    /// </summary>
    public abstract class KeyStore : IKeyStore
    {
        private readonly object _syncroot = new object();
        private readonly KeyCollection _keys = new KeyCollection();
        private readonly Dictionary<string, KeyObject> _labels = new Dictionary<string, KeyObject>();
        private readonly CatalogUpdateQueue _queue = new CatalogUpdateQueue();
        private ICatalog _catalog;
        private bool _disposed;

        public string Label { get; private set; }

        /// <summary>
        /// Protects private key material in the catalog; null where the store has no password.
        /// </summary>
        protected internal ISecurityProtocolProtection PrivacyProtection { get; private set; }

        public override string ToString() => GetType().Name + "(" + Label + ")";

        #region open

        /// <summary>
        /// Takes the parameters of the store and loads its keys from the catalog.
        /// </summary>
        /// <exception cref="KeyStoreLabelException">no label.</exception>
        /// <exception cref="KeyStoreProtectionException">the password does not open the store.</exception>
        internal void Open(KeyStoreParameters ksp, ICatalog catalog)
        {
            if (string.IsNullOrEmpty(ksp.Label))
            {
                throw new KeyStoreLabelException("E2142-30: key store label required.");
            }
            Label = ksp.Label;
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));

            var factory = ksp.ProtectionFactory ?? CreatePasswordProtection(ksp.Password);
            if (factory != null)
            {
                PrivacyProtection = factory.CreateProtocolProtection(Tweak("private"), null);
                if (ksp.EnableOuterProtection && (catalog is ICatalogProtection cp))
                {
                    cp.SetProtection(
                        factory.CreateStreamProtection(Tweak("outer"), null),
                        factory.CreateStreamProtection(Tweak("inner"), null));
                }
            }

            lock (_syncroot)
            {
                try
                {
                    Load();
                }
                catch (KeyStoreException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new KeyStoreProtectionException($"E2142-31: key store [{this}] could not be loaded.", ex);
                }
            }
        }

        private byte[] Tweak(string purpose) => ("keystore:" + purpose + ":" + Label).ToUTF8();

        private static IProtectionFactory CreatePasswordProtection(object password)
        {
            switch (password)
            {
                case null: return null;
                case IProtectionFactory factory: return factory;
                case string text: return new PlainTextPasswordDerivedKey(text);
                case IPasswordHandle handle:
                    if (!handle.GetPlainText(out var plain))
                    {
                        throw new ArgumentException("E2142-32: key store password handle gives no password.");
                    }
                    return new PlainTextPasswordDerivedKey(plain);
                default: throw new ArgumentException($"E2142-33: key store password of type [{password.GetType().Name}] is not supported.");
            }
        }

        private void Load()
        {
            foreach (var record in _catalog.Read())
            {
                object what;
                byte[] rawdata;
                if (record.PrivateKey != null)
                {
                    what = record.KeyKind as IAsymmetricPrivateKey ?? new GenericPrivateKey();
                    rawdata = record.PrivateKey;
                }
                else
                {
                    what = record.KeyKind;
                    rawdata = record.PublicKey;
                }
                var seo = MImportKey(what, rawdata);
                seo.LoadRecord(record);
            }
        }

        #endregion

        #region keys

        /// <summary>
        /// Makes a key object from raw key data (a private key where what is a private key method).
        /// </summary>
        protected abstract KeyObject OImportKey(object what, byte[] rawdata);

        /// <summary>
        /// Imports a key and returns the store's object for it.
        /// </summary>
        protected KeyObject MImportKey(object what, byte[] rawdata)
        {
            return MergeKeyObject(OImportKey(what, rawdata));
        }

        /// <summary>
        /// The store's object for the key of seo: an object the store already holds takes what seo adds.
        /// </summary>
        protected KeyObject MergeKeyObject(KeyObject seo)
        {
            return _keys.Add(seo);
        }

        protected KeyObject GetKeyObjectByLabel(string label)
        {
            if (label == null)
            {
                return null;
            }
            _labels.TryGetValue(label.Trim().Normalize(), out var seo);
            return seo;
        }

        protected KeyObject GetKeyObjectByKeyIdentifier(byte[] keyid)
        {
            if (keyid == null)
            {
                return null;
            }
            _keys.TryGetValue(keyid, out var seo);
            return seo;
        }

        /// <exception cref="ArgumentException">the key is unknown and carries no key data, or is of another kind.</exception>
        private T TranslateKey<T>(Key key) where T : KeyObject
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            var seo = GetKeyObjectByKeyIdentifier(key.ID);
            if (seo == null)
            {
                if (key.RawData == null)
                {
                    throw new ArgumentException($"E2142-34: key {key.ID?.To20String()} is not in key store [{this}].");
                }
                seo = MImportKey(null, key.RawData);
            }
            return seo as T ?? throw new ArgumentException($"E2142-35: key [{seo}] is not of kind [{typeof(T).Name}].");
        }

        private KeyObject TranslateKey(Key key) => TranslateKey<KeyObject>(key);

        #endregion

        #region key object notifications

        internal void QueueCatalogUpdate(KeyObject seo)
        {
            _queue.Add(seo);
        }

        internal void MCapture(KeyObject seo)
        {
            _keys.Add(seo);
        }

        internal void MDiscard(KeyObject seo)
        {
            if (_keys.TryGetValue(seo.KeyID, out var existing) && ReferenceEquals(existing, seo))
            {
                _keys.Remove(seo);
            }
            foreach (var label in _labels.Where(e => ReferenceEquals(e.Value, seo)).Select(e => e.Key).ToList())
            {
                _labels.Remove(label);
            }
        }

        internal bool IsLabelInUse(string label, KeyObject except)
        {
            return _labels.TryGetValue(label, out var seo) && !ReferenceEquals(seo, except) && seo.KeyID != null &&
                !new ByteArrayComparer().Equals(seo.KeyID, except.KeyID);
        }

        internal void LabelUpdate(KeyObject seo, string label)
        {
            _labels[label] = seo;
        }

        #endregion

        /// <summary>
        /// Writes the queued changes to the catalog.
        /// </summary>
        private void Flush()
        {
            if (_catalog != null)
            {
                _queue.Apply(_catalog);
            }
        }

        #region IKeyStoreLoad (the part common to all stores)

        public bool IsPersisted(Key key)
        {
            using (new MethodContext(this))
            {
                return TranslateKey(key).IsPersisted;
            }
        }

        public bool IsExportable(Key key)
        {
            using (new MethodContext(this))
            {
                return TranslateKey(key).ExportPermission != KeyExportPermission.NotAllowed;
            }
        }

        public void SetExportable(Key key, bool exportable)
        {
            using (new MethodContext(this))
            {
                TranslateKey(key).SetExportPermission(exportable ? KeyExportPermission.Allowed : KeyExportPermission.NotAllowed);
            }
        }

        #endregion

        #region IKeyStoreInfo

        public KeyInfo[] GetKeyInfos()
        {
            using (new MethodContext(this))
            {
                return _keys.Keys.Where(k => k.IsPersisted).Select(ToKeyInfo).ToArray();
            }
        }

        public KeyInfo GetKeyInfo(Key key)
        {
            using (new MethodContext(this))
            {
                return ToKeyInfo(TranslateKey(key));
            }
        }

        public Key[] GetKeysWithAttribute(KeyAttribute attr)
        {
            using (new MethodContext(this))
            {
                return _keys.Keys.Where(k => k.HasAttribute((int)attr)).Select(k => k.GetKey()).ToArray();
            }
        }

        private static KeyInfo ToKeyInfo(KeyObject seo)
        {
            return new KeyInfo
            {
                Key = seo.GetKey(),
                AllowExport = seo.ExportPermission != KeyExportPermission.NotAllowed,
                IsTrusted = seo.IsTrusted,
                IsPersisted = seo.IsPersisted,
                Labels = seo.Labels.ToArray(),
                IsShared = false,
                BitLength = seo.BitLength,
            };
        }

        #endregion

        #region IKeyStoreProvider

        public object GetService(Type serviceType)
        {
            return serviceType != null && serviceType.IsInstanceOfType(this) ? this : null;
        }

        public void Dispose()
        {
            lock (_syncroot)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                Flush();
                (_catalog as IDisposable)?.Dispose();
            }
        }

        #endregion

        #region IKeyStoreSecret, IKeyStoreAttributes

        // A key store implementation states these interfaces again, with its own methods.

        Key IKeyStoreSecret.CreateEphemeral() => throw Unsupported(nameof(IKeyStoreSecret));
        Key IKeyStoreSecret.CreateStatic(string label) => throw Unsupported(nameof(IKeyStoreSecret));
        Key IKeyStoreSecret.CalculateSecret(Key self, Key peer) => throw Unsupported(nameof(IKeyStoreSecret));
        byte[] IKeyStoreSecret.DeriveSessionKey(Key seph, byte[] tweak) => throw Unsupported(nameof(IKeyStoreSecret));
        byte[] IKeyStoreAttributes.GetKeyAttribute(Key key, KeyAttribute attr) => throw Unsupported(nameof(IKeyStoreAttributes));
        void IKeyStoreAttributes.SetKeyAttribute(Key key, KeyAttribute attr, byte[] value) => throw Unsupported(nameof(IKeyStoreAttributes));

        private Exception Unsupported(string what) => new NotSupportedException($"E2142-36: key store [{this}] does not implement [{what}].");

        #endregion

        /// <summary>
        /// The scope of one key store method: holds the store's lock, translates keys to the store's key
        /// objects, and, when the outermost scope of the store ends, writes the changes to the catalog.
        /// </summary>
        protected sealed class MethodContext : IDisposable
        {
            [ThreadStatic]
            private static MethodContext _current;

            private readonly KeyStore _store;
            private readonly MethodContext _outer;
            private bool _disposed;

            /// <exception cref="InvalidOperationException">no key store method is running on this thread.</exception>
            public static MethodContext Current => _current ?? throw new InvalidOperationException("E2142-37: no key store method context.");

            /// <exception cref="ObjectDisposedException">the store was disposed.</exception>
            public MethodContext(KeyStore store)
            {
                _store = store ?? throw new ArgumentNullException(nameof(store));
                Monitor.Enter(store._syncroot);
                if (store._disposed)
                {
                    Monitor.Exit(store._syncroot);
                    throw new ObjectDisposedException(store.ToString());
                }
                _outer = _current;
                _current = this;
            }

            public void TranslateKey<T>(Key key, out T seo) where T : KeyObject
            {
                seo = _store.TranslateKey<T>(key);
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                try
                {
                    if ((_outer == null) || !ReferenceEquals(_outer._store, _store))
                    {
                        _store.Flush();
                    }
                }
                finally
                {
                    _current = _outer;
                    Monitor.Exit(_store._syncroot);
                }
            }
        }
    }
}
