/*
 * Keeps a process-wide map from file path to the last-write time and digest recorded for it,
 * guarded by one lock so any thread can read and update it. LocalStreamContent adopts an entry
 * only when the file's last-write time still matches.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DORLERIA.Local
{
    internal class LocalStateCache
    {
        private object _lockobj = new object();
        private Dictionary<string, LocalStateData> _digestmap = new Dictionary<string, LocalStateData>();

        public static LocalStateCache Instance { get; } = new LocalStateCache();

        public LocalStateCache()
        {
        }


        public bool Lookup(string path, out LocalStateData lsd)
        {
            lock (_lockobj)
            {
                // Keys are compared ordinally, so paths that differ only in letter case are
                // separate entries.
                return _digestmap.TryGetValue(path, out lsd);
            }
        }

        public void Update(string path, System.DateTime ct, byte[] digest)
        {
            lock (_lockobj)
            {
                // update local state cache
                _digestmap[path] = new LocalStateData() { ChangeTime = ct, Digest = digest };
            }
        }

    }

    internal class LocalStateData
    {
        public System.DateTime ChangeTime;
        public byte[] Digest;
    }

}
