/*
 * Keeps one process-wide pool of WebSocket clients, grouped by target and identity.
 * AllocateWebSocketClient builds the connection parameters and takes the user name from the first
 * certificate's subject. It then finds or creates the matching WebSocketPoolEntry under the
 * dictionary lock and has that entry supply a client. Clear and Dispose empty the dictionary and
 * clean up each removed entry outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using Communication.Client.WebSocket.MIF;
using Communication.Client.WebSocket.Pooling;

namespace Communication.Client.WebSocket
{
    public class WebSocketPool : IDisposable
    {
    /* public: */

        private WebSocketPool()
        {
            _entries            = new Dictionary<string, WebSocketPoolEntry>();
        }

        public RemoteCertificateValidationCallback      CertificateValidator { get; set; }
        public bool                                     DisablePooling { get; set; }
        public static WebSocketPool                     Instance => _instance.Value;

        internal static bool Verbose      => ClassTrace.IsTraceEnabled(typeof(WebSocketPool));
        internal static bool ShowWarnings => Verbose;

        public override string ToString() => GetType().Name;

        protected static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", "WebSocketPool", message).WithData(data).Submit();
            }
        }

        protected static void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", "WebSocketPool", message).WithData(data).Submit();
            }
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                Warning(true, "W4557-08: CHECK web-socket pool: " + message);
                throw new ApplicationException(message);
            }
        }

        public void Dispose()
        {
            Clear();
        }

        public async Task<ClientWebSocket> AllocateWebSocketClient(string location, Func<Task<string>> tokenfactory, X509Certificate2Collection certificates)
        {
            var p = new WebSocketConnectParameters
            {
                TokenFactory    = tokenfactory,
                Certificates    = certificates,
                Location        = location
            };

            if (certificates != null && 0 < certificates.Count)
            {
                p.UserName = certificates[0].Subject;
            }

            WebSocketPoolEntry  entry = GetEntry(p);

            ClientWebSocket     result = await entry.Allocate();
        
            return result;
        }

        public void Clear()
        {
            List<WebSocketPoolEntry> entries;

            // Entries are taken out under the lock and cleaned up after it is released, so a slow
            // Cleanup does not block GetEntry.
            lock (_entries)
            {
                entries = _entries.Values.ToList();
                _entries.Clear();
            }

            foreach (WebSocketPoolEntry entry in entries)
            {
                entry.Cleanup();
            }
        }
        
        public IEnumerable<WebSocketClientMD> GetSocketList()
        {
            List<WebSocketClientMD> result;

            lock (_entries)
            {
                // SelectMany is lazy, so ToList forces it inside the lock while the dictionary
                // cannot change.
                result = _entries.Values.SelectMany(e => e.GetSocketList()).ToList();
            }
            return result;
        }

        private WebSocketPoolEntry GetEntry(WebSocketConnectParameters p)
        {
            string entrykey = p.Location + ";" + p.UserName + ";" + p.AccessToken;

            WebSocketPoolEntry entry;

            lock (_entries)
            {
                // The lookup and the insert share one lock, so two callers with the same key get
                // the same entry.
                if (!_entries.TryGetValue(entrykey, out entry))
                {
                    entry = new WebSocketPoolEntry(this, p);
                    _entries.Add(entrykey, entry);
                    Trace(Verbose, "M4556-59: WS-ENTRY " + p.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " created.");
                }
            }

            return entry;
        }

        private readonly Dictionary<string, WebSocketPoolEntry>         _entries;

        protected bool                                                      WasDisposed { get; private set; }
        /// <summary>
        /// In its default mode, Lazy builds the pool once even when several threads ask for it
        /// first, and the private constructor allows no other instance.
        /// </summary>
        private static readonly Lazy<WebSocketPool>                      _instance = new Lazy<WebSocketPool>(
                                                                                    () => new WebSocketPool());
    }
}
