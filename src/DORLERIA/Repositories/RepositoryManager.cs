/*
 * A process-wide singleton that maps repository URIs to cached RepositoryEntry objects and holds
 * registered, typed property getters. It also lazily resolves the local cache directory and the
 * local stream repository. GetRepositoryLocator checks the alias table with the raw string first.
 * It then normalizes the URI and finds or creates an entry, recording the entry's host name as an
 * alias. Clear empties both tables, clears every registered property entry and rebuilds the lazy
 * cache fields, so the next access resolves the directory again. The _repositories lock guards
 * both URI tables; _properties has its own lock for registration and lookup.
 */
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Repositories.Abstract;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Validation;
using Common;
using Common.Collections;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    [ObjectFactory(ObjectFactoryMode.InstanceProperty)]
    public class RepositoryManager : IRepositoryManager
    {
        /// <summary>
        /// Lazy with a factory builds the single instance once, even under concurrent first access.
        /// </summary>
        private static readonly Lazy<RepositoryManager> _instance = new(() => new RepositoryManager());
        #region Constructors
        private RepositoryManager()
        {
            this._aliases = new Dictionary<string, RepositoryEntry>();
            this._properties = new Dictionary<string, PropertyEntry>();
            this._repositories = new Dictionary<string, RepositoryEntry>();
            this._volatilestore = new Lazy<IStreamRepository>(() => new VolatileStreamRepository());
            // Invalidate creates the two lazy cache fields. They are null until it runs, so it
            // must come before anything reads LocalCacheDirectory.
            this.Invalidate();
            this.IoDispatcher = new IoDispatcher();
            // The notification driver getter is registered under the bare type name, with no
            // property name, and marked as shared.
            this.RegisterProperty(typeof(DORLERIA.Publications.INotificationService), null, RepositoryDriverFactory.GetNotificationService, true);
        }
        #endregion
        #region Public Members
        public IIoDispatcher IoDispatcher { get; }
        public static RepositoryManager Instance { get => _instance.Value; }
        public IStreamRepository VolatileStore { get => this._volatilestore.Value; }
        public ILocalStreamRepository LocalStreamCache { get => this._localstreamcache.Value; }
        public string LocalCacheDirectory { get => this._localdirectory.Value; }
        /// <summary>
        /// This property takes precedence over configuration. It only affects the directory once it
        /// has been resolved again, which happens at first access or after Clear.
        /// </summary>
        public static string DefaultLocalCacheDirectory { get; set; }
        public override string ToString() => GetType().Name;
        internal static bool Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryManager));
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        private void Invalidate()
        {
            this._localdirectory = new Lazy<string>(ValidateLocalCacheDirectory);
            // The factory reads LocalCacheDirectory, so the directory is validated before the
            // stream repository is built.
            this._localstreamcache = new Lazy<LocalStreamRepository>(() => new LocalStreamRepository(this.LocalCacheDirectory));
        }
        /// <summary>
        /// Sources are tried in order: DefaultLocalCacheDirectory, then the "CacheDirectory" app
        /// setting, then LocalApplicationData/QUASADEX/Cache. Only the default path is created if
        /// it is absent; a configured path that does not exist throws. Running inside a Lazy, the
        /// exception is cached and rethrown on each access until Clear.
        /// </summary>
        private string ValidateLocalCacheDirectory()
        {
            string result;
            if (null != DefaultLocalCacheDirectory)
            {
                result = DefaultLocalCacheDirectory;
            }
            else if (null != ConfigurationManager.AppSettings["CacheDirectory"])
            {
                result = ConfigurationManager.AppSettings["CacheDirectory"];
            }
            else
            {
                result = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QUASADEX", "Cache");
                if (!System.IO.Directory.Exists(result))
                {
                    System.IO.Directory.CreateDirectory(result);
                }
            }
            if (!System.IO.Directory.Exists(result))
            {
                throw new System.IO.DirectoryNotFoundException("E4264-02: local cache directory " + result.Quote() + " was not found.");
            }
            this.Trace(Verbose, "M4264-03: using local cache " + result.Quote() + ".");
            return result;
        }
        /// <summary>
        /// A null URI skips the alias check and normalizes to ".". An alias always points to the
        /// entry most recently created for that host name. For example, two remote URIs on the same
        /// host leave the alias on the second.
        /// </summary>
        public IRepositoryLocator GetRepositoryLocator(string uri)
        {
            RepositoryEntry result;
            lock (_repositories)
            {
                if (null == uri || !_aliases.TryGetValue(uri, out result))
                {
                    uri = NormalizeRepositoryURI(uri);
                    if (!_repositories.TryGetValue(uri, out result))
                    {
                        result = CreateRepositoryEntry(uri);
                        _repositories.Add(uri, result);
                        _aliases[result.HostName] = result;
                        this.Trace(Verbose, "M4380-01: repository " + uri.Quote() + " added.", new { result.Location, Class = result.GetType().Name }.ToDebugString());
                    }
                }
            }
            return result;
        }
        public IStreamRepository GetStreamRepository(IRepositoryLocator locator, ISecurityContext security = null)
        {
            IStreamRepository result;
            // Any locator is accepted. One that is not a RepositoryEntry is resolved through its
            // Location to the managed entry.
            if (!((locator as RepositoryEntry) is RepositoryEntry se))
                se = (RepositoryEntry)GetRepositoryLocator(locator.Location);
            se.GetRepositoryService(out result, security);
            return result;
        }
        public IStreamRepository GetStreamRepository(string uri, ISecurityContext security = null) { return GetStreamRepository(GetRepositoryLocator(uri), security); }
        public IRepositoryWriter GetWriter(IRepositoryBindingSource rbs = null)
        {
            // Each call returns a new writer with GZIP compression and SP4253 protection preset.
            return new RepositoryWriter().WithBindingSource(rbs).WithCompression(CompressionMethod.GZIP).WithProtection(new ProtectionParameters(ProtectionMethod.SP4253));
        }
        public IRepositoryReader GetReader() { return new RepositoryReader(); }
        public IEnumerable<IRepositoryLocator> GetRepositories()
        {
            lock (_repositories)
            {
                // Leaves out the local "." entry. The array is copied inside the lock, so callers
                // can enumerate it without holding the lock.
                return _repositories.Values.Where(r => r is not LocalRepositoryEntry).ToArray();
            }
        }
        /// <summary>
        /// Registering the same type and name again replaces the earlier entry.
        /// </summary>
        public void RegisterProperty(System.Type proptype, string propname, Func<IRepositoryLocator, ISecurityContext, Task<object>> getter, bool isshared = false)
        {
            var propkey = DerivePropertyKey(proptype, propname);
            lock (_properties)
            {
                var propentry = new PropertyEntry(proptype, propname, getter, isshared);
                _properties[propkey] = propentry;
                this.Trace(Verbose, "M4554-11: repository property " + propkey.Quote() + " registered.");
            }
        }
        internal PropertyEntry GetPropertyEntry(System.Type proptype, string propname, bool nothrow = false)
        {
            var propkey = DerivePropertyKey(proptype, propname);
            PropertyEntry result;
            lock (_properties)
            {
                // With nothrow set, an unregistered key returns null instead of throwing.
                if (!_properties.TryGetValue(propkey, out result) && !nothrow)
                {
                    throw new ArgumentException("E4507-17: property " + propkey.Quote() + " was not registered.");
                }
            }
            return result;
        }
        public void Clear()
        {
            ISet<PropertyEntry> propertyentries;
            lock (_repositories)
            {
                _repositories.Clear();
                _aliases.Clear();
                // The property entries are copied while the lock is held and cleared after it is
                // released. Registrations stay in the dictionary; only each entry's own Clear
                // runs.
                propertyentries = this._properties.Values.ToHashSet();
            }
            foreach (var e in propertyentries)
                e.Clear();
            Invalidate();
            this.Trace(Verbose, "M4924-02: DORLERIA repository manager cleared.");
        }
        public static IRepositoryLocator Lookup(string location) => Instance.GetRepositoryLocator(location);
        public static IEnumerable<IRepositoryLocator> Lookup(IEnumerable<string> locations) { return new OrderedSet<IRepositoryLocator>(locations.Select(Lookup)); }
        private RepositoryEntry CreateRepositoryEntry(string uri)
        {
            RepositoryEntry result;
            // "." gives the local entry and "#" the volatile one. Anything else must parse as an
            // absolute URI or the call throws.
            if ("." == uri) { result = new LocalRepositoryEntry(this); }
            else if ("#" == uri) { result = new VolatileRepositoryEntry(this); }
            else if (Uri.TryCreate(uri, UriKind.Absolute, out Uri _))
            {
                result = new RemoteRepositoryEntry(this, uri);
            }
            else
            {
                throw new NotSupportedException("E4374-20: DORLERIA repository URI " + uri.Quote() + " was not accepted.");
            }
            return result;
        }
        private string NormalizeRepositoryURI(string uri)
        {
            // Null means the local repository, and the substitution happens before normalization.
            uri = uri ?? ".";
            uri = RepositoryUriValidator.NormalizeRepositoryURI(uri);
            return uri;
        }
        /// <summary>
        /// For example, INotificationService with no name gives
        /// "DORLERIA.Publications.INotificationService"; with the name "x" it gives that string
        /// followed by "#x".
        /// </summary>
        private string DerivePropertyKey(System.Type proptype, string propname) { return proptype.FullName + (null != propname ? "#" + propname : null); }
        #endregion
        #region Private Members
        /// <summary>
        /// Keyed by normalized URI.
        /// </summary>
        private readonly Dictionary<string, DORLERIA.Repositories.Abstract.RepositoryEntry> _repositories;
        private readonly Dictionary<string, PropertyEntry> _properties;
        /// <summary>
        /// Keyed by host name, and it holds the same entry objects as _repositories.
        /// </summary>
        private readonly Dictionary<string, RepositoryEntry> _aliases;
        private readonly Lazy<IStreamRepository> _volatilestore;
        private Lazy<LocalStreamRepository> _localstreamcache;
        private Lazy<string> _localdirectory;
        #endregion
    }
}
