/*
 * Keeps a process-wide, case-insensitive map from host names to sets of IP addresses that acts as
 * an in-memory hosts file. Names are resolved against this map first, then taken as literal
 * addresses, and only then sent to the default DNS resolver. SetHostAddress and RemoveHostAddress
 * change the map under a lock on it. ResolveHostName copies a name's addresses out under the same
 * lock, so the DNS call runs without holding it. GetEntry wraps a resolution in a HostsFileResult,
 * and TranslateURIHostName rewrites a URI's host to the best resolved address, preferring IPv4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Common;
using Communication.Interfaces;

namespace Communication.Client.DNS {
    public static class HostsFileEmulator {
        #region Constructors
        /// <summary>
        /// The map compares names with invariant-culture case-insensitivity, so "Server" and
        /// "server" share one entry.
        /// </summary>
        static HostsFileEmulator() {
            _map = new Dictionary<string, HostFileEntry>(StringComparer.InvariantCultureIgnoreCase);
            _translatedonce = new HashSet<string>();
        }

        #endregion
        #region Private Variables
        /// <summary>
        /// Holds the address strings already reported by TranslateURIHostName for mapped names,
        /// which keeps its log to one message per address.
        /// </summary>
        private static readonly HashSet<string> _translatedonce;
        private static readonly Dictionary<string, HostFileEntry> _map;

        #endregion
        #region Private Properties
        /// <summary>
        /// Read on each use, so turning tracing for this type on or off takes effect on the next
        /// resolution.
        /// </summary>
        private static bool Verbose {
            get { return Common.ClassTrace.IsTraceEnabled(typeof(HostsFileEmulator)); }
        }

        #endregion
        #region Public Methods
        public static HostsFileResult GetEntry(string name) {
            bool wasmapped;

            HostsFileResult result;

            result = new HostsFileResult();

            result.HostName = name;
            // ToArray copies the resolved list, and the out flag tells whether the answer came
            // from the map rather than from a literal or DNS.
            result.AddressList = ResolveHostName(name, out wasmapped).ToArray();
            result.WasMapped = wasmapped;

            return result;
        }
        public static void SetHostAddress(string name, IPAddress address) {
            lock (_map) {
                // EntryOrigin.User makes GetHostEntry create the entry when the name is new; since
                // the entry is a set, adding an address already present has no effect.
                GetHostEntry(name, EntryOrigin.User).Add(address);
            }
        }

        public static bool RemoveHostAddress(string name) {
            lock (_map) {
                // Removes the name together with all its addresses at once; returns false when the
                // name was not in the map.
                return _map.Remove(name);
            }
        }

        public static IEnumerable<IPAddress> ResolveHostName(string hostandport) {
            bool wasmapped;
            return ResolveHostName(hostandport, out wasmapped);
        }

        public static IEnumerable<IPAddress> ResolveHostName(string hostandport, out bool wasmapped) {
            string name;
            List<IPAddress> list;
            IPAddress address;
            HostsFileEmulator.HostFileEntry entry;

            IEnumerable<IPAddress> result;

            IDnsResolver resolver;

            resolver = null;

            // Drops any port suffix, so "host:8080" is looked up as "host". An IPv6 literal,
            // bracketed or not, is kept whole.
            if (IPAddress.TryParse(hostandport, out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                name = address.ToString();
            } else {
                name = hostandport.Split(':').First();
            }
            list = new List<IPAddress>();

            lock (_map) {
                // Copying inside the lock keeps the returned list independent of later changes to
                // the map.
                if (_map.TryGetValue(name, out entry)) {
                    list.AddRange(entry);
                }
            }

            if (0 < list.Count) {
                wasmapped = true;
            } else if (IPAddress.TryParse(name, out address)) {
                wasmapped = false;
                list.Add(address);
            } else {
                resolver = DnsManager.DefaultResolver;
                // OfType skips any null element in the resolver's answer.
                result = resolver.GetHostAddresses(name).OfType<IPAddress>();
                list.AddRange(result);
                wasmapped = false;
            }

            // Logging runs only when tracing is enabled for this type; an empty result is logged
            // as a warning, and the resolver appears in the message only when DNS was used.
            if (HostsFileEmulator.Verbose) {
                if (0 < list.Count) {
                    Common.Log
                        .Create(Common.LogSeverity.network)
                        .WithHeader(string.Concat(
                            "M2938-06: HOSTS query ", name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate), (resolver != null) ? (" using [" + resolver + "]") : null  ," found ", list.Count.ToString(), " items:"))
                        .WithData(list.ToSeparatorList())
                        .WithStackTrace()
                        .Submit();
                } else {
                    Common.Log
                        .CreateWarning()
                        .WithHeader("M2938-76: HOSTS query " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " unresolved.")
                        .WithStackTrace()
                        .Submit();
                }
            }

            return list;
        }

        public static Uri TranslateURIHostName(Uri uri) {
            IEnumerable<IPAddress> resolved;
            bool wasmapped;
            IPAddress translate;

            resolved = ResolveHostName(uri.Host, out wasmapped).OrderBy(GetAddressPriority);

            // With no address found, the URI is returned unchanged.
            if ((translate = resolved.FirstOrDefault()) != null) {
                lock (_translatedonce) {
                    // Only mapped results are recorded, and HashSet.Add returns false for a
                    // repeat, so each mapped address is logged the first time it is used for a
                    // translation.
                    if (wasmapped && _translatedonce.Add(translate.ToString())) {
                        if (HostsFileEmulator.Verbose) {
                            Common.Log.Network("M2612-11: HFM translated {0} -> {1}.", uri.Host, translate);
                        }
                    }
                }
                uri = UriConverter.TranslateUriHost(uri, translate);
            }

            return uri;
        }
        #endregion

        #region Private Class: HostsFileEmulator.HostFileEntry
        /// <summary>
        /// Defines a special implementation of a hash-set containing host items.
        /// </summary>
        private class HostFileEntry : HashSet<IPAddress> {
            public HostFileEntry(EntryOrigin origin) {
                this.Origin = origin;
            }
            public EntryOrigin Origin { get; }
        }
        enum EntryOrigin {
            Unspecified = 0,
            Configuration = 1,
            DNS = 2,
            User = 3,
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the existing entry for the name; a missing name gets a new entry only when
        /// origin is above Unspecified, otherwise the result is null. Callers hold the lock on
        /// _map, since the dictionary is changed here.
        /// </summary>
        private static HostsFileEmulator.HostFileEntry GetHostEntry(string name, EntryOrigin origin = EntryOrigin.Unspecified) {
            HostsFileEmulator.HostFileEntry hostentry;

            if (!_map.TryGetValue(name, out hostentry)) {
                if (0 < origin) {
                    hostentry = new HostFileEntry(origin);
                    _map.Add(name, hostentry);
                }
            }

            return hostentry;
        }
        /// <summary>
        /// Returns a boxed int sort key: 1 for IPv4 and 100 for every other family, so IPv4 comes
        /// first when ordering ascending.
        /// </summary>
        private static object GetAddressPriority(IPAddress ip) {
            int result = 100;

            switch (ip.AddressFamily) {
                case System.Net.Sockets.AddressFamily.InterNetwork:
                    result = 1;
                    break;
            }

            return result;
        }
        #endregion
    }
}
