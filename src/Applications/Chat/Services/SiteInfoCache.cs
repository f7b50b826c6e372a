/*
 * Caches per-URI site information used to enrich hyperlink text. GetSiteInfo finds or creates one
 * entry per URI string under a lock, choosing the entry type from the URI scheme. Each entry
 * exposes a lazily started task, so the lookup runs on first access and later callers share that
 * same task. Entries are never removed, so each URI is resolved at most once per cache instance.
 */
using DORLERIA.Publications;
using Common;
using Presentation.PHTML;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    /// <summary>
    /// A <c>SiteInfoCache</c> provides site information for hyperlink text enhancements.
    /// </summary>
    internal class SiteInfoCache
    {
        /// <summary>
        /// Keyed by the URI's string form; holding the lock across the lookup and the Add means
        /// concurrent callers for one URI always get a single entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries;

        public IPublicationManager PM { get; }

        public SiteInfoCache(IPublicationManager pm)
        {
            this.PM = pm ?? throw new ArgumentNullException(nameof(pm));
            _entries = new Dictionary<string, Entry>();
        }

        public Task<SiteInfo> GetSiteInfo(Uri uri) => GetEntry(uri).Info;

        private Entry GetEntry(Uri uri)
        {
            string urikey = uri.ToString();
            Entry result;

            lock (_entries)
            {
                if (!_entries.TryGetValue(urikey, out result))
                {
                    switch (uri.Scheme)
                    {
                        case "http":
                        case "https":
                            result = new HttpEntry(uri);
                            break;
                        case "quasadex":
                            result = CreateQuasadexEntry(uri);
                            break;
                        case "urn":
                            result = new PubIdEntry(this, uri);
                            break;
                        case "wallet":
                            result = new WalletEntry(this, uri);
                            break;
                        default:
                            // Unsupported schemes throw before anything is added, so a later call
                            // with the same URI throws again.
                            throw new NotSupportedException("E5105-06: URI scheme " + uri.Scheme.Quote() + " was not supported.");
                    }

                    _entries.Add(urikey, result);
                }
            }

            return result;
        }

        private Entry CreateQuasadexEntry(Uri uri)
        {
            // A log note is written, then the URI is resolved like a urn entry through a
            // publication search.
            Log.Restraint("R5116-06: TODO: @CreateQuasadexEntry {0}.", uri);

            return new PubIdEntry(this, uri);
        }

        abstract class Entry
        {
            public Uri URI { get; }

            public abstract Task<SiteInfo> Info { get; }

            public Entry(Uri uri)
            {
                this.URI = uri ?? throw new ArgumentNullException(nameof(uri));
            }
        }

        class HttpEntry : Entry
        {
            Lazy<Task<SiteInfo>> _info;

            public HttpEntry(Uri uri)
                : base(uri)
            {
                // The fetch starts only when Info is first read; a faulted task is kept and
                // returned to later callers too.
                _info = new Lazy<Task<SiteInfo>>(() => SiteInfoReader.GetSiteInfo(this.URI));
            }

            public override Task<SiteInfo> Info => _info.Value;
        }

        class PubIdEntry : Entry
        {
            Lazy<Task<SiteInfo>> _info;

            public PubIdEntry(SiteInfoCache parent, Uri uri)
                : base(uri)
            {
                this.Parent = parent;
                this.InvalidateSiteInfo();
            }

            public override Task<SiteInfo> Info => _info.Value;
            
            private SiteInfoCache Parent { get; }

            private void InvalidateSiteInfo()
            {
                // Replacing the Lazy makes the next Info read run a fresh lookup; in the code
                // shown it is only called from the constructor.
                _info = new Lazy<Task<SiteInfo>>(ValidateSiteInfo);
            }

            private async Task<SiteInfo> ValidateSiteInfo()
            {
                var result = new SiteInfo();

                result.url = this.URI.ToString();
                
                // Searches the publication manager using the full URI text.
                var psr = await Parent.PM.Search(this.URI.ToString());

                if (psr != null)
                {
                    // The found case starts from a fresh SiteInfo, so only the fields set below
                    // are filled.
                    result = new SiteInfo();
                    result.type = "dorleria:psr:" + psr.ManifestKind;
                    result.title = psr.DisplayName;
                    result.description = psr.Description;

                    result.Elements = new List<Object>() { psr };
                }
                else
                {
                    // When nothing is found, a placeholder name and title are returned with the
                    // url kept.
                    result.site_name = "Unknown site or resource";
                    result.title = "Unknown site or resource";
                }

                return result;
            }
        }

        class WalletEntry : Entry
        {
            Lazy<Task<SiteInfo>> _info;

            public WalletEntry(SiteInfoCache parent, Uri uri)
                : base(uri)
            {
                this.InvalidateSiteInfo();
            }

            public override Task<SiteInfo> Info => _info.Value;

            private SiteInfoCache Parent { get; }

            private void InvalidateSiteInfo()
            {
                _info = new Lazy<Task<SiteInfo>>(ValidateSiteInfo);
            }

            private Task<SiteInfo> ValidateSiteInfo()
            {
                var result = new SiteInfo();

                result.url = this.URI.ToString();
                result.title = "R5105-17: TODO: WalletEntry";

                // Completes immediately with the URI and a fixed title; no lookup is made.
                return Task.FromResult(result);
            }
        }
    }
}
