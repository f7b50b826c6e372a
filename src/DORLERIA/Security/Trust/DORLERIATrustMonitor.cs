/*
 * Keeps a per-pid cache of trust entries that resolves each publication identifier to a manifest
 * entry for a user or a repository. Lookup gets or creates a TrustPidEntry and awaits its result
 * for a relation. When the manifest found was discarded, it drops the entry and retries.
 * TrustPidEntry calls back into Search, which sends users to SearchUser and repositories to
 * SearchRepository. Register adds an already known manifest to its pid's entry. Invalidate and
 * Clear drop cached entries so the next Lookup searches again.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Security.Data;
using DORLERIA.Security.Publications;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace DORLERIA.Security.Trust
{
    /// <summary>
    /// Implement trust evaluation for the following 'DORLERIADevice' feature(s):
    /// 
    ///   - Collections
    ///   
    /// </summary>
    public class DORLERIATrustMonitor : ITrustMonitor
    {
        public ICollectionManager Collections { get; }


        /// <summary>
        /// Maps a pid string to its TrustPidEntry. Every read and write locks the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<string, TrustPidEntry> _entries;


        public DORLERIATrustMonitor(ICollectionManager collections)
        {
            Collections = collections ?? throw new ArgumentNullException(nameof(collections));

            _entries = new Dictionary<string, TrustPidEntry>();
        }


        /// <summary>
        /// Tracking and warning output is also enabled whenever the main trust trace flag is on.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIATrustMonitorTraceFlag));
        protected bool ShowTracking => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAContactTrackingTraceFlag));
        protected bool ShowWarnings => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));


        public override string ToString() => GetType().Name;

        /// <summary>
        /// Shorthand that logs at debug severity under the same condition.
        /// </summary>
        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Trace(true, LogSeverity.debug, message, data);
        }

        private void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        private void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }


        /// <summary>
        /// Throws ApplicationException when the condition is false, using a default message if none
        /// is given.
        /// </summary>
        private void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4516-09: trust manager check.");
            }
        }


        /// <summary>
        /// Locate the cached trust-entry with by pid-string.
        /// </summary>
        public IManifestEntry TryLookup(string pid)
        {
            IManifestEntry result = null;
            // A pid containing ':' is looked up as a user, otherwise as a repository.
            var relation = ImplyRelation(pid);

            // Never creates an entry, so an unknown pid gives null and starts no search.
            var entry = GetEntry(pid, createif: false);
            if (entry != null)
            {
                // TryGet is used rather than the awaited Get, so this only returns what the entry
                // already holds for that relation.
                result = entry.TryGet(relation)?.Entry;
            }


            Trace(Verbose, "M4521-03: @TryLookup(" + pid + ", " + relation.ToString() + ") => " + (result == null ? "(no result)" : result.ToString().SQLIDQuote()));
            return result;
        }


        /// <summary>
        /// Find the trust-entry for the specified pid-string and relation to a cached or referenced publication.  
        /// 
        /// Note: a discarded entry is invalidated and looked up again, with a limited number of retries.
        /// </summary>
        public async Task<IManifestEntry> Lookup(string pid, TrustRelation relation)
        {
            // Retry policy traced from the counter. A first discard moves it from 0 to 1 and waits
            // 50 ms. A second moves it to 2 and waits again. On a third discard the test 2 >= 2
            // holds, so the loop logs and returns that discarded entry. That makes at most three
            // attempts.
            int retrycount = 0;
            IManifestEntry result = null;
            while (true)
            {
                var entry = GetEntry(pid, createif: true);
                if (entry != null)
                {
                    result = (await entry.Get(relation)).Entry;
                    if (result.WasDiscarded)
                    {
                        // Removing the pid makes the next GetEntry call build a fresh
                        // TrustPidEntry instead of returning the stale cached result.
                        Invalidate(pid);

                        if (retrycount++ >= 2)
                        {
                            Log.Restraint("R4539-24: #####: dicarded mentry {0}!", result.Path.ToRootedPath());
                            break;
                        }

                        await Task.Delay(50 /*ms*/);
                    }
                    else
                        break;
                }
                else
                    break;
            }

            return result;
        }


        /// <summary>
        /// Add or update a contact.
        /// </summary>
        public bool Register(IManifestEntry mentry)
        {
            var info = TrustPidInfo.Create(mentry);
            // Creates the entry if needed. The returned flag from Add picks notice severity over
            // debug when tracking output is shown.
            var result = GetEntry(info.PID, true).Add(info);
            Trace(ShowTracking, result ? LogSeverity.notice : LogSeverity.debug, "M4516-11: trust " + info.PID.Quote() + " -> (" + info.Manifest.Template.ToString() + ", " + info.PublicationTime.ToString("u") + ", " + info.Manifest.GetPropertyText("Version") + ")");
            return result;
        }


        /// <summary>
        /// Remove (invalidate) a specific pid from the trust-entry cache.
        /// </summary>
        public void Invalidate(string pid)
        {
            // Null or whitespace pids are ignored here, while GetEntry throws on null or empty
            // ones.
            if (!string.IsNullOrWhiteSpace(pid))
            {
                lock (_entries)
                {
                    if (_entries.ContainsKey(pid))
                    {
                        _entries.Remove(pid);
                    }
                }
            }
        }


        /// <summary>
        /// Clear all entries.
        /// </summary>
        public void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }





        private PublicationEntry GetPublicationEntry(IManifestEntry mentry)
        {
            PublicationEntry result = null;
            if (mentry.Source is PublicationCacheManifestSource mSource)
            {
                result = mSource.GetPublicationEntry(mentry.Path);
            }
            return result;
        }


        /// <summary>
        /// Locate the cached entry by pid-string.
        /// </summary>
        private TrustPidEntry GetEntry(string pid, bool createif)
        {
            // Rejects null or empty pids before touching the dictionary, for both lookups and
            // registrations.
            if (string.IsNullOrEmpty(pid))
            {
                throw new ArgumentException("E4518-14: missing publication-identifier.");
            }

            TrustPidEntry result;
            lock (_entries)
            {
                // With createif false a missing pid returns null. With createif true the entry is
                // created and added under the same lock, so concurrent callers share one entry.
                if (!(_entries.TryGetValue(pid, out result)) && createif)
                {
                    result = new TrustPidEntry(this, pid);
                    _entries.Add(pid, result);

                    Trace(Verbose, "M4516-12: trust entry " + pid.Quote() + " created.");
                }
            }

            return result;
        }


        private TrustRelation ImplyRelation(string pid)
        {
            return (pid.Contains(':') ? TrustRelation.User : TrustRelation.Repository);
        }


        /// <summary>
        /// Dispatches by relation and rethrows any failure to the caller. A FileNotFoundException,
        /// such as a missing user manifest, is rethrown without a warning, while other errors are
        /// logged when warnings are shown.
        /// </summary>
        internal async Task<TrustPidInfo> Search(string pid, TrustRelation relation)
        {
            TrustPidInfo result;
            try
            {
                switch (relation)
                {
                    case TrustRelation.User:

                        result = await SearchUser(pid);
                        break;

                    case TrustRelation.Repository:

                        result = await SearchRepository(pid);
                        break;


                    default:
                        throw new NotSupportedException("E4519-15: search relation " + relation.ToString() + " not supported.");

                }

                Trace(Verbose, "M4519-08: trust search (" + pid + ", " + relation.ToString() + ") => [" + result?.ToString() + "]");
            }
            catch (Exception ex)
            {
                if (!(ex is System.IO.FileNotFoundException))
                {
                    Warning(ShowWarnings, "W4521-04: trust search (" + pid + ", " + relation.ToString() + ") failed:", ex);
                }

                // clarify/consumer: trust-search failures are normal.
                throw ex.PreserveStackTrace();
            }

            return result;
        }


        private async Task<TrustPidInfo> SearchUser(string username)
        {
            // search on local-device...get from cache or read-out from file and pull into cache holding trust while doing so...
            var resolver = new DORLERIACertificateResolver(Collections);
            // Uses default lookup parameters. The result has to provide a manifest path before the
            // manifest cache is consulted.
            var lookupresult = await resolver.Lookup(username, new CertificateLookupParameters());

            TrustPidInfo result;
            string[] mpath = lookupresult.ManifestPath;
            // A null manifest path means the user could not be located. This becomes a
            // FileNotFoundException that carries the resolver's error as its inner exception,
            // which Search passes on without warning.
            if (mpath != null)
            {
                var mentry = await Collections.ManifestCache.GetEntry(mpath);
                result = TrustPidInfo.Create(mentry);
            }
            else
                throw new System.IO.FileNotFoundException("E4518-13: user manifest was not found.", lookupresult.Error);


            return result;
        }


        private async Task<TrustPidInfo> SearchRepository(string repositoryuri)
        {
            // get a security context...
            ISecurityContext security = Collections.DefaultSecurity;

            // find the publication...
            var repository = RepositoryManager.Instance.GetRepositoryLocator(repositoryuri);
            var resolver = new DORLERIARepositoryManifestResolver(Collections);
            // Searches with the collection manager's default security context. A null result fails
            // with the repository location in the message, and Search logs it as a warning.
            var mentry = await resolver.SearchRepositoryManifest(repository, security);

            if (mentry == null)
            {
                throw new ApplicationException("E4519-16: repository " + repository.Location.Quote() + " manifest not found.");
            }

            return TrustPidInfo.Create(mentry);
        }
    }
}
