/*
 * Keeps one shared registry of contingent entries, keyed by normalized name. OpenContingent,
 * JoinNetwork and GetViewer create entries on demand, while GetClient only finds existing ones.
 * GetClient and GetContingents first await a one-time scan of the manifest cache directory. That
 * scan registers an entry for each valid *.xml file name and waits for all their manifests to
 * load. The dictionary is guarded by locking on itself, so entries can be added from several
 * callers at once.
 */
using DRATAVEL;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Statistics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BRIVOTEC;
using BRIVOTEC.Security;
using Common;

using CUBE4744.Simulation;
using CUBE4744.Monitoring;
using CUBE4744.Monitoring.Abstract;
using CUBE4744.Monitoring.Data;

using BRIVOTEC.Contingent;

namespace CUBE4744
{
    public class CUBE4744ContingentManager
    {
        /// <summary>
        /// Created on the first read of Instance; the default Lazy mode makes that creation
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<CUBE4744ContingentManager> _instance = new Lazy<CUBE4744ContingentManager>(() => new CUBE4744ContingentManager());

        private readonly Dictionary<string, CUBE4744ContingentEntry> _contingents;
        /// <summary>
        /// Starts the cache scan only once, on the first read of WasCacheLoaded; every later caller
        /// awaits the same task, including a faulted one.
        /// </summary>
        private readonly Lazy<Task<bool>> _wascacheloaded;

        public static CUBE4744ContingentManager Instance
        {
            get { return _instance.Value; }
        }

        private static ContingentManifestCache CMC
        {
            get { return ContingentManifestCache.Instance; }
        }

        public X509Certificate2 DefaultCredential { get; set; }

        public Task<bool> WasCacheLoaded
        {
            get { return _wascacheloaded.Value; }
        }

        public CUBE4744ContingentManager()
        {
            _contingents = new Dictionary<string, CUBE4744ContingentEntry>();
            _wascacheloaded = new Lazy<Task<bool>>(ValidateWasCacheLoaded);
        }

        /// <summary>
        /// Fills the first column of each log header written by Trace and Warning, padded to 30
        /// characters.
        /// </summary>
        public override string ToString() { return GetType().Name; }

        private void Trace(bool condition, string message)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        private void Warning(bool condition, string message)
        {
            if (condition)
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        private async Task<bool> ValidateWasCacheLoaded()
        {
            // The task only ever completes with true; a failed scan faults it instead of returning
            // false.
            await LoadContingentCache();
            return true;
        }

        public bool EnableSimulator { get; set; }

        public IContingentEntry OpenContingent(string contingent)
        {
            contingent = NormalizeContingentName(contingent);

            return GetEntry(contingent, true);
        }

        /// <summary>
        /// The name is normalized as in OpenContingent, so "CUBE:Foo" and "foo" reach the same
        /// entry.
        /// </summary>
        public void JoinNetwork(string contingent, BRIVOTEC.Network.INetworkAdapter adapter, params string[] endpoints)
        {
            contingent = NormalizeContingentName(contingent);

            var entry = GetEntry(contingent, true);

            foreach (var ep in endpoints)
                entry.Bind(adapter, ep);
        }

        public async Task<ICUBE4365Client> GetClient(string contingent, X509Certificate2 credential)
        {
            contingent = NormalizeContingentName(contingent);
            // Waits for the cache scan so that contingents known only from manifest files are
            // present before the lookup.
            await WasCacheLoaded;

            // Passes createif false, so an unknown name is not added and leads to the exception
            // below.
            var entry = GetEntry(contingent, false);

            if (entry != null)
                return await entry.GetClient(credential);
            else
                throw new ApplicationException("E4762-27: CUBE contingent " + contingent.Quote() + " was not found.");
        }

        public IContingentViewer GetViewer(string contingent)
        {
            contingent = NormalizeContingentName(contingent);

            var entry = GetEntry(contingent, true);

            return entry.Viewer;
        }

        public async Task<IContingentEntry[]> GetContingents()
        {
            await WasCacheLoaded;

            lock(_contingents)
            {
                // Copies the values under the lock, so callers get a snapshot that later additions
                // don't change.
                return _contingents.Values.ToArray();
            }
        }
        /// <summary>
        /// Lowercases and strips one "cube:" prefix and the slashes of its URI form, e.g. "CUBE:Alpha"
        /// and "cube://alpha/" give "alpha". Null, empty or whitespace input throws.
        /// </summary>
        private string NormalizeContingentName(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
                throw new ArgumentException("E4784-22: contingent argument malformed.");

            argument = argument.ToLower();

            if (argument.StartsWith("cube:"))
                argument = argument.Substring(5).Trim('/');

            return argument;
        }

        private CUBE4744ContingentEntry GetEntry(string contingent, bool createif)
        {
            CUBE4744ContingentEntry entry;

            lock (_contingents)
            {

                // The non-short-circuit & still evaluates TryGetValue first. A new entry is made
                // only when the name is missing and createif is true, so with createif false an
                // unknown name returns null.
                if (!_contingents.TryGetValue(contingent, out entry) & createif)
                {
                    entry = new CUBE4744ContingentEntry(this, contingent);
                    _contingents.Add(contingent, entry);
                }

            }

            return entry;
        }

        private async Task LoadContingentCache(string searchpath = null)
        {
            // A null searchpath falls back to the manifest cache's default directory; the only
            // caller here passes none.
            searchpath = searchpath ?? ContingentManifestCache.DefaultSearchPath;

            List<CUBE4744ContingentEntry> entries = new List<CUBE4744ContingentEntry>();

            if (Directory.Exists(searchpath))
            {
                Trace(true, "M4778-02: loading cache " + searchpath.Quote() + " ...");

                foreach (var file in Directory.GetFiles(searchpath, "*.xml"))
                {
                    // For example, a file "Alpha.xml" gives the name "alpha"; names the cache
                    // rejects are skipped.
                    string name = Path.GetFileNameWithoutExtension(file);

                    name = name.ToLower();

                    if (ContingentManifestCache.IsValidContingentName(name))
                    {
                        entries.Add(GetEntry(name, true));
                    }
                }

                Trace(true, "M4778-02: loading manifests ...");

                // Waits for every entry's manifest; if any manifest task faults, the await
                // rethrows and the scan, and with it WasCacheLoaded, faults.
                await Task.WhenAll(entries.Select(e => e.Manifest));
            }

            else
            {
                // A missing directory is not an error: the scan completes with no entries added.
                Warning(true, "W4778-03: CUBE contingent cache directory not available.");
            }
        }
    }
}
