/*
 * Decides at analysis time whether a prebuilt type-cache assembly can serve lookups, and answers
 * lookups and all-types requests from it once it is installed. An AnalyzeEvent runs
 * TryInstallTypeCache. If the install succeeds, the resolver moves to Applying; if it fails, the
 * resolver moves to Loading and types are scanned instead. On entering Applying without a prior
 * load, the installed cache registers its factories and an ApplyCompleteEvent is queued.
 * TrySearchCache and TryReadAll return false while no cache is installed, so callers in derived
 * layers fall back to the scanned tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Implementation.TypeResolver {
    internal abstract class TypeResolver03CacheAnalysis : TypeResolver02Loading {
        protected TypeCacheBase _activetypecache;
        readonly Lazy<Type> _typecachetype;

        protected sealed override TypeCacheBase TypeCache => this._activetypecache;
        protected Type TypeCacheType => this._typecachetype.Value;
        /// <summary>
        /// The cache is attempted only when the runtime's major version is below 5; otherwise
        /// TryInstallTypeCache returns false without touching the cache assembly.
        /// </summary>
        protected bool IsTypeCacheSupported => Environment.Version.Major < 5;

        public TypeResolver03CacheAnalysis() {
            // The lookup is Lazy so the assembly load happens inside TryInstallTypeCache's try
            // block. With this constructor, Lazy also caches an exception thrown by the factory,
            // so a failed load rethrows the same exception on later reads.
            this._typecachetype=new Lazy<Type>(this.ValidateTypeCacheType);
            AddHandler<AnalyzeEvent>(this.ProcessAnalyze);
        }
        protected override void OnStateChanged(ResolverState sold, ResolverState snew) {
            base.OnStateChanged(sold, snew);
            // Runs only when types were not scanned; after a scan, the object-factory layer elects
            // and registers factories itself.
            if(!this.WasLoaded && snew is Applying && null!=TypeCache) { TypeCache.RegisterFactories();
                QueueEvent(new ApplyCompleteEvent());
            }
        }
        private void ProcessAnalyze(AnalyzeEvent e) {
            if(this.TryInstallTypeCache()) SetState(new Applying());
                else SetState(new Loading());
        }
        private Type ValidateTypeCacheType() {
            // Throws FileNotFoundException when the cache assembly is absent. If the class is
            // missing, GetType returns null, CreateInstance then throws, and the failure is
            // reported as an installation failure.
            var ca=System.Reflection.Assembly.Load(TypeCacheAssemblyName);

            return ca.GetType(TypeCacheClassFullName);
        }
        private bool TryInstallTypeCache() {
            var rs=false;
            if(IsTypeCacheSupported) {
                try {
                    var tc=(TypeCacheBase)Activator.CreateInstance(TypeCacheType);
                    // A cache that loads but is disabled still leaves _activetypecache null, so
                    // lookups go to the tree.
                    if(this.EnableGeneratedCode) {
                        this._activetypecache=tc;
                        rs=true;
                    } else {
                        Warning("W3346-07: PTR typecache found but disabled.");
                    }
                }
                catch(Exception ex) {
                    if(ex is System.IO.FileNotFoundException) {
                        Warning("W3344-56: PTR typecache was not found, rebuild ...",ex);
                    } else {
                        Warning($"W3344-56: PTR typecache installation failed [{ex.GetType().Name}], rebuild ...",ex);
                    }
                }
            }

            return rs;
        }
        protected bool TryReadAll(AllTypesEvent e) {
            bool PickAll() {
                e.Result=TypeCache.ReadAll();
                return true;
            }

            // The short-circuit keeps PickAll from running without a cache; false tells the caller
            // to build the list itself.
            return null!=TypeCache&&PickAll();
        }
        protected bool TrySearchCache(TryResolveEvent e) {
            var rs=false;
            if(null!=TypeCache) {
                var st=null!=e.Types? new HashSet<Type>(e.Types) : null;
                // Only the text before the first comma is used, so "A.B, Asm" searches for "A.B".
                // An empty or all-comma suffix throws.
                var sf=e.Suffix.Split(new[]{','},2,StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                              ??throw new ArgumentException("E2332-08: type-resolver suffix missing.");
                var cl=TypeCache.LookupSuffix(sf);
                // The type filter narrows the cache hits. The query is lazy, so Count and First
                // each enumerate it again.
                if(null!=e.Types) cl=from t in cl where e.Types.Contains(t) select t;
                var cn=cl.Count();
                switch (cn) {
                    case 0:
                        // Not-found is reported only for unfiltered lookups. Either way, false
                        // lets ProcessTryResolve go on to the tree.
                        if(null==e.Types) {
                            ReportNotFound(sf);
                        }
                        break;
                    case 1:
                        e.Result=cl.First();
                        rs=true;
                        break;
                    default:
                        // More than one match is ambiguous and throws; ProcessTryResolve hands the
                        // exception to the event.
                        throw new InvalidOperationException($"E3344-09: type resolver found multiple matches for suffix {sf.SQLIDQuote()}.");
                }
            }
            return rs;
        }
    }
}
