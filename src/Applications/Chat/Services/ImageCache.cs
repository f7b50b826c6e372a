using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Net.Http;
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
        /// Keyed by the absolute URI string, one entry per URI. Every access holds a lock on this
        /// dictionary.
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
            /// Lazy makes concurrent requests for the same URI share one download and install task.
            /// </summary>
            private readonly Lazy<Task<CacheInstallResult>> _installresult;

            public Uri URI { get; }

            public Entry(ImageCache parent, Uri uri)
            {
                _installresult = new Lazy<Task<CacheInstallResult>>(() => parent.GetFileToCache(uri));
            }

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

            // The "uri" query parameter must parse as an absolute URI; otherwise an
            // ArgumentException is thrown.
            if (!Uri.TryCreate(request.QueryString["uri"], UriKind.Absolute, out Uri externaluri))
            {
                throw new ArgumentException("E4872-12: image-cache was missing URI parameter.");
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
                // A failed install drops the entry so the next request retries the download. It is
                // dropped only while it is still this same instance, so an entry that a concurrent
                // request added is kept.
                lock (_entries)
                {
                    if (_entries.TryGetValue(externaluri.ToString(), out Entry current) && current == entry)
                    {
                        _entries.Remove(externaluri.ToString());
                    }
                }

                throw;
            }

            // Clients may cache the image for one hour (3600 seconds).
            response.Headers.Add("Cache-Control", "public, max-age=3600");

            using (var content = LSR.ReadFile(contentkey))
            {
                await content.CopyToAsync(response.OutputStream);
            }
        }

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

        private async Task<CacheInstallResult> GetFileToCache(Uri uri)
        {
            this.Trace(true, "M4872-12: IC-PUT " + Common.UriConverter.GetDisplayUrl(uri).Quote() + " ...");

            HttpClientHandler handler = new HttpClientHandler();

            // A server certificate is accepted only when it reports no SSL policy errors.
            handler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;

            using (handler)
            using (var client = new HttpClient(handler))
            using (var content = await client.GetStreamAsync(uri))
            {
                // The StreamKey of this result is what later reads the file back from LSR.
                var result = await LSR.InstallStreamAsync(content);
                return result;
            }
        }

        private static bool ValidateServerCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return (errors == System.Net.Security.SslPolicyErrors.None);
        }
    }
}
