/*
 * Holds key objects in memory by their ID bytes, merging a repeated ID into the object already
 * stored.
 */
using System.Collections.Generic;
using Common;

namespace Security.KeyStores
{
    internal class KeyCollection
    {
        private readonly Dictionary<byte[], KeyObject> _keys;  // <keyid, seo>

        public IEnumerable<KeyObject> Keys => _keys.Values;

        public KeyCollection()
        {
            _keys = new Dictionary<byte[], KeyObject>(new ByteArrayComparer());
        }

        public KeyObject Add(KeyObject seo)
        {
            byte[] keyid = seo.KeyID;
            // For a known ID the argument is merged into the stored object, and that stored object
            // is returned, so callers must keep using the returned instance.
            if (!_keys.TryGetValue(keyid, out KeyObject oseo))
            {
                _keys.Add(keyid, oseo = seo);
            }
            else
            {
                oseo.Merge(seo);
            }
            return oseo;
        }

        public void Remove(KeyObject seo)
        {
            byte[] keyid = seo.KeyID;
            // Removes by ID only, whatever object is stored under that ID.
            _keys.Remove(keyid);
        }

        public bool TryGetValue(byte[] keyid, out KeyObject seo) => _keys.TryGetValue(keyid, out seo);
    }
}
