/*
 * Keeps one RepositorySessionMonitor for each user and repository location pair, using
 * "user@location" as the key. GetEntry creates monitors on demand, and Enlist creates them ahead
 * of time under the workspace's default security. Status and manifest calls are passed to the
 * matching monitor. ReadMonitors first makes sure every non-local repository known to
 * RepositoryManager has a monitor for the default user. It then filters a snapshot of the monitors
 * and gathers all their statuses concurrently.
 */
using Common.Stateful;
using Security.Context;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Repositories.Data;
using Common;
using DORLERIA.Manifest;

namespace DORLERIA.Repositories
{
    public class RepositoryMonitor : StatefulObject, IRepositoryMonitor
    {
        public RepositoryMonitor(ICollectionManager workspace)
        {
            this.Collections = workspace ?? throw new System.ArgumentNullException(nameof(workspace));
            this._monitors = new Dictionary<string, RepositorySessionMonitor>();
        }
        public ICollectionManager Collections { get; }
        protected RepositoryManager Manager { get => RepositoryManager.Instance; }
        /// <summary>
        /// This may be null when the workspace offers no preferences service.
        /// </summary>
        public IRepositoryPreferences Preferences { get => this.Collections.TryGetService< IRepositoryPreferences>() ; }
        public ISecurityContext Security { get => this.Collections.DefaultSecurity; }
        protected bool Verbose => false;
        public void Enlist(IRepositoryLocator repository)
        {
            this.GetEntry(repository, this.Security);
        }
        public void Enlist(IEnumerable<IRepositoryLocator> locators)
        {
            foreach (var l in locators)
                this.Enlist(l);
        }
        public Task<RepositoryMonitorStatus> GetMonitorStatus(IRepositoryLocator repository, bool nocache = false)
        {
            // Without explicit security, the default user's monitor is used, and it is created if
            // missing.
            return GetEntry(repository).GetStatus(nocache);
        }
        public Task<IManifestEntry> GetManifest(IRepositoryLocator repository)
        {
            return this.GetEntry(repository).GetManifest();
        }
        public async Task<RepositoryMonitorStatus[]> ReadMonitors(RepositoryMonitorQueryParameters p = null)
        {
            // Every non-local repository gets a default-user monitor before any filtering is
            // applied.
            foreach (var l in Manager.GetRepositories())
                this.GetEntry(l);
            RepositorySessionMonitor[] monitors;
            IEnumerable<RepositorySessionMonitor> query;
            // The monitors are copied under the lock, and statuses are awaited outside it, so slow
            // status calls do not block GetEntry.
            lock (this._monitors)
            {
                query = this._monitors.Values;
                if (p?.ForUserName is { } foruser)
                    query = query.Where(r => r.UserName == foruser);
                if (null != p?.LocationFilter)
                    query = query.Where(r => p.LocationFilter(r.Repository));
                monitors = query.ToArray();
            }
            // Results follow the order of the monitors array. If any status task fails, awaiting
            // the combined task throws.
            var result = await Task.WhenAll(monitors.Select(m => m.GetStatus()));
            return result;
        }
        private RepositorySessionMonitor GetEntry(IRepositoryLocator repository, ISecurityContext security = null, bool createif = true)
        {
            security = security ?? this.Security;
            string username = security?.UserName ?? "anonymous";
            var key = username + "@" + repository.Location;
            RepositorySessionMonitor result;
            lock (this._monitors)
            {
                // The non-short-circuit & always calls TryGetValue. With createif false, a missing
                // key returns null.
                if (!this._monitors.TryGetValue(key, out result) & createif)
                {
                    result = new RepositorySessionMonitor(this, repository, security);
                    this._monitors.Add(key, result);
                    this.Trace(Verbose, "M4639-03: repository " + repository.Location.Quote() + " monitor (" + username + ") added.");
                }
            }
            return result;
        }
        private readonly Dictionary<string, RepositorySessionMonitor> _monitors;
    }
}
