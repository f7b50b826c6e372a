/*
 * Serves images from outside web servers by caching each one in the local stream repository.
 * GetHandler checks that the requested absolute URI is http or https and that every address its
 * host resolves to is outside, then takes the shared Entry for that URI from the locked
 * dictionary. The first request for an Entry starts its download and install, and later requests
 * for the same URI await that same task. A failed Entry is dropped so a later request tries again.
 * The stored stream is then copied to the response.
 */
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;

namespace Applications.Chat.Services
{
    /// <summary>
    /// An <c>ImageCache</c> provides commensal access to image files identified by absolute uri,
    /// installing their content in the local stream repository when necessary.
    /// </summary>
    internal class ImageCache : StatefulObject
    {
        /// <summary>
        /// Keyed by the URI's string form and guarded by locking the dictionary itself; an entry is
        /// removed only when its install fails.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries;

        public ILocalStreamRepository LSR { get; }

        public ImageCache(ILocalStreamRepository lsr)
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));
            _entries = new Dictionary<string, Entry>();
        }

        private class Entry
        {
            /// <summary>
            /// The Lazy runs the factory once, so concurrent requests share one download, and a
            /// failed task would stay cached unless its Entry is removed.
            /// </summary>
            private readonly Lazy<Task<CacheInstallResult>> _installresult;

            public Uri URI { get; }

            public Entry(ImageCache parent, Uri uri)
            {
                _installresult = new Lazy<Task<CacheInstallResult>>(() => parent.GetFileToCache(uri));
            }

            /// <summary>
            /// Awaiting rethrows any failure from the download or install, which GetHandler handles
            /// by dropping the entry.
            /// </summary>
            public async Task<byte[]> GetContentKey()
            {
                return (await _installresult.Value).StreamKey;
            }
        }

        /// <summary>
        /// Reads the image uri from the request attributes and writes the cached image content to the response.
        /// </summary>
        public async Task GetHandler(HttpContextBase context)
        {
            var request = context.Request;
            var response = context.Response;

            // Fails when the parameter is absent or holds a relative URI.
            if (!Uri.TryCreate(request.QueryString["uri"], UriKind.Absolute, out Uri externaluri))
            {
                throw new ArgumentException("E4872-12: image-cache was missing URI parameter.");
            }

            // Only images of outside web servers are fetched, never of this machine or its local network.
            if ((externaluri.Scheme != Uri.UriSchemeHttp && externaluri.Scheme != Uri.UriSchemeHttps) ||
                !(await Dns.GetHostAddressesAsync(externaluri.DnsSafeHost)).All(IsOutsideAddress))
            {
                throw new ArgumentException("E4872-13: image-cache URI " + Common.UriConverter.GetDisplayUrl(externaluri).Quote() + " was not an outside web address.");
            }

            this.Trace(true, "M4872-12: IC-GET " + Common.UriConverter.GetDisplayUrl(externaluri).Quote() + " ...");

            var entry = this.GetEntry(externaluri);
            byte[] contentkey;

            try
            {
                contentkey = await entry.GetContentKey();
            }
            catch
            {
                // Removes the entry only if it is still the same object, so an Entry that another
                // request created after an earlier removal is kept.
                lock (_entries)
                {
                    if (_entries.TryGetValue(externaluri.ToString(), out Entry current) && current == entry)
                    {
                        _entries.Remove(externaluri.ToString());
                    }
                }

                throw;
            }

            // Lets clients and proxies reuse the image for one hour.
            response.Headers.Add("Cache-Control", "public, max-age=3600");

            using (var content = LSR.ReadFile(contentkey))
            {
                await content.CopyToAsync(response.OutputStream);
            }
        }

        /// <summary>
        /// The lookup and insert share one lock, so two requests for the same URI cannot create
        /// separate entries.
        /// </summary>
        private Entry GetEntry(Uri uri)
        {
            string urikey = uri.ToString();
            Entry result;

            lock (_entries)
            {
                if (!_entries.TryGetValue(urikey, out result))
                {
                    result = new Entry(this, uri);

                    _entries.Add(urikey, result);
                }
            }

            return result;
        }

        /// <summary>
        /// A handler and client are created for each download and disposed once the stream is
        /// installed.
        /// </summary>
        private async Task<CacheInstallResult> GetFileToCache(Uri uri)
        {
            this.Trace(true, "M4872-12: IC-PUT " + Common.UriConverter.GetDisplayUrl(uri).Quote() + " ...");

            HttpClientHandler handler = new HttpClientHandler();

            handler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;
            // A redirect could lead to an address that was not checked.
            handler.AllowAutoRedirect = false;

            // With redirects disabled, a 3xx reply is not a success status, so GetStreamAsync
            // throws and the entry fails.
            using (handler)
            using (var client = new HttpClient(handler))
            using (var content = await client.GetStreamAsync(uri))
            {
                var result = await LSR.InstallStreamAsync(content);
                return result;
            }
        }

        private static bool IsOutsideAddress(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            var b = address.GetAddressBytes();

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // The last test rejects fc00::/7 unique local addresses, because masking the low
                // bit of the first byte turns both 0xFC and 0xFD into 0xFC.
                return !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6Multicast && (b[0] & 0xFE) != 0xFC;
            }

            // 0/8, 10/8, 100.64/10, 127/8, 169.254/16, 172.16/12, 192.168/16 and from 224 on (multicast, reserved)
            return b[0] != 0 && b[0] != 10 && !(b[0] == 100 && (b[1] & 0xC0) == 64) && b[0] != 127 && !(b[0] == 169 && b[1] == 254) &&
                   !(b[0] == 172 && (b[1] & 0xF0) == 16) && !(b[0] == 192 && b[1] == 168) && b[0] < 224;
        }

        /// <summary>
        /// Accepts a certificate only when TLS reports no policy errors.
        /// </summary>
        private static bool ValidateServerCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return (errors == System.Net.Security.SslPolicyErrors.None);
        }
    }
}
