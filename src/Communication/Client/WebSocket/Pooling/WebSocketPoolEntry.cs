/*
 * Keeps the pooled sockets for one set of connect parameters in three sets: pending (connecting),
 * busy (handed out) and idle (kept for reuse). Alongside them it holds a FIFO queue of callers
 * waiting for a slot, and one lock guards all of this. Allocate reuses an idle socket, starts a
 * new connection while fewer than MaximumNumberOfSockets exist, or queues a waiter. A
 * PooledWebSocket's disposal calls Release, which either parks the socket as idle or drops it, and
 * then lets TrySatisfyWaiters hand idle sockets or new connections to queued waiters. Choices are
 * made under the lock, while connecting and awaiting happen outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Communication.Client.WebSocket.MIF;

namespace Communication.Client.WebSocket.Pooling
{
    /// <summary>
    /// Manage the web-socket pool for a given websocket connect parameters.
    /// </summary>
    internal class WebSocketPoolEntry
    {
        private readonly object _syncroot = new object();

        /// <summary>
        /// A socket is normally in at most one of these sets; NumberOfActiveSockets and
        /// NumberOfSockets are computed from their counts.
        /// </summary>
        private HashSet<ClientWebSocket> _pendingsockets, _busysockets, _idlesockets;

        /// <summary>
        /// Callers that found no idle socket and no free slot; they are served in arrival order.
        /// </summary>
        private Queue<Waiter> _waiters;

        private int _id;

        /// <summary>
        /// Shared across all entries and incremented with Interlocked, so entries built
        /// concurrently still get distinct ids for ToString.
        /// </summary>
        private static int _seed;

        public WebSocketConnectParameters Parameters { get; }

        /// <summary>
        /// Counts pending, busy and idle sockets together: with one busy and one pending socket, a
        /// third Allocate queues a waiter.
        /// </summary>
        public int MaximumNumberOfSockets { get => 2; }

        public int NumberOfActiveSockets { get => this._pendingsockets.Count + this._busysockets.Count; }

        public int NumberOfIdleSockets { get => this._idlesockets.Count; }

        public int NumberOfSockets { get => this.NumberOfActiveSockets + this.NumberOfIdleSockets; }

        /// <summary>
        /// A validator set on the connect parameters takes precedence over the pool-wide one.
        /// </summary>
        public System.Net.Security.RemoteCertificateValidationCallback CertificateValidator {
            get => Parameters.CertificateValidator ?? Pool.CertificateValidator;
        }

        public WebSocketPool Pool { get; }

        public WebSocketPoolEntry(WebSocketPool pool, WebSocketConnectParameters parameters) {
            this._id = Interlocked.Increment(ref _seed);

            this.Pool = pool;
            this.Parameters = parameters;
            this._idlesockets = new HashSet<ClientWebSocket>();
            this._pendingsockets = new HashSet<ClientWebSocket>();
            this._busysockets = new HashSet<ClientWebSocket>();
            this._waiters = new Queue<Waiter>();
        }

        private bool Verbose { get => WebSocketPool.Verbose; }

        public override string ToString() => "WebSocketPoolEntry(" + this._id + ")";

        [Conditional("DEBUG")]
        private void Trace(bool condition, string message, params Object[] data) {
            if (condition) {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private void Warning(bool condition, string message, params Object[] data) {
            if (condition) {
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Builds a listing of every set; in non-DEBUG builds the Trace call, and so this string
        /// building, is dropped.
        /// </summary>
        private void TraceStatus(string tag) {
            Trace(Verbose, "Idle[" + (_idlesockets.Count == 0 ? "" : _idlesockets.Select(s => " " + s).StringConcat()) + " ] Busy[" +
                (_busysockets.Count == 0 ? "" : _busysockets.Select(s => " " + s).StringConcat()) + " ] Pend[" +
                (_pendingsockets.Count == 0 ? "" : _pendingsockets.Select(s => " " + s).StringConcat()) + " ] (" + tag + ")");
        }

        /// <summary>
        /// Connect the websocket: move from pending to busy
        /// </summary>
        public async Task<ClientWebSocket> Connect(PooledWebSocket result) {
            try {
                await result.ConnectAsync();
            } catch (Exception ex) {
                result.Dispose();
                throw ex.PreserveStackTrace();
            }

            lock (_syncroot) {
                // Transfer the PooledWebSocket object from the pending set to the busy set.
                _pendingsockets.Remove(result);
                _busysockets.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Allocates a client web-socket instance for the caller.
        /// The client-web-socket instance is returned in an IDLE unconnected state for reuse or close.
        /// </summary>
        public async Task<ClientWebSocket> Allocate() {
            // The choice is made under the lock, but the chosen action (connect or wait) is
            // awaited only after the lock is released.
            Func<Task<ClientWebSocket>> action;
            lock (_syncroot) {
                // An idle socket is taken out of the idle set before the lock is released, so two
                // callers cannot receive the same socket.
                if (0 < this._idlesockets.Count) {
                    var idlesocket = this.GetFirstIdleSocket();
                    action = () => Task.FromResult(idlesocket);
                } else if (this.NumberOfSockets < this.MaximumNumberOfSockets) {
                    var newsocket = new PooledWebSocket(this);
                    this._pendingsockets.Add(newsocket);
                    action = () => Connect(newsocket);
                } else {
                    action = this.EnqueueWaiter();
                }

                this.TraceStatus("Allocate");
            }

            ClientWebSocket result;
            try {
                result = await action();
                lock (_syncroot) {
                    // For an idle socket or a waiter's socket this moves it into busy; for a new
                    // socket Connect has already added it, and the set keeps it once.
                    this._busysockets.Add(result);
                }
            } catch (Exception ex) {
                // When UserName is null the "as" part concatenates as empty, leaving only the
                // location in the message.
                string message = "E4557-09: web-socket connection to " + this.Parameters.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                    (this.Parameters.UserName == null ? null : " as " + this.Parameters.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)) + " failed [" + ex.GetType().Name + "]:";
                this.Warning(WebSocketPool.ShowWarnings, message + ' ' + ex.Message, ex);
                throw new WebSocketException(message, ex);
            }

            return result;
        }

        internal bool Release(PooledWebSocket socket, bool reuse, Exception error) {
            bool willDispose = true;
            ClientWebSocket disposable = null;
            DisposalContext context = null;
            // A socket that reports an error, or any socket while pooling is disabled, is never
            // parked as idle.
            reuse = reuse && error == null && !this.Pool.DisablePooling;

            lock (_syncroot) {
                // An error also discards every idle socket, not only the one being released.
                if (error != null) {
                    // Should this happen (and we don't understand why) then reset the pool
                    this.Warning(Verbose, "W4737-06: WS-ENTRY error, dispose idle sockets ...");
                    context = new DisposalContext(force: true);
                    context.AddDisposal(_idlesockets);
                    _idlesockets.Clear();
                    _busysockets.Remove(socket);
                    _pendingsockets.Remove(socket);
                    disposable = socket;
                } else if (_busysockets.Remove(socket)) {
                    if (reuse) {
                        _idlesockets.Add(socket);
                        willDispose = false;
                    } else {
                        disposable = socket;
                    }
                } else if (_idlesockets.Remove(socket)) {
                    disposable = socket;
                } else if (_pendingsockets.Remove(socket)) {
                    disposable = socket;
                } else {
                    disposable = socket;
                }

                this.TraceStatus("Release");
            }

            // The disposal context built under the lock is disposed only after the lock has been
            // released.
            context?.Dispose();

            // Every release may have freed a slot or added an idle socket, so queued waiters are
            // retried here.
            this.TrySatisfyWaiters();

            return willDispose;
        }

        internal void Cleanup() {
            IEnumerable<ClientWebSocket> elements;
            // The sets are copied under the lock. Each Dispose below goes through Release, which
            // modifies these same sets, so iterating the live sets would break.
            lock (_syncroot) {
                elements = _pendingsockets.Concat(_idlesockets).Concat(_busysockets).ToList();
            }
            foreach (var disposable in elements) {
                disposable.Dispose();
            }
        }

        internal IEnumerable<WebSocketClientMD> GetSocketList() {
            var list = new List<WebSocketClientMD>();

            // Snapshot listing idle, then pending, then busy sockets, each labelled with its
            // disposition.
            lock (_syncroot) {
                list.AddRange(_idlesockets.Select(s => this.ConvertToMD(s, "idle")));
                list.AddRange(_pendingsockets.Select(s => this.ConvertToMD(s, "pending")));
                list.AddRange(_busysockets.Select(s => this.ConvertToMD(s, "busy")));
            }

            return list;
        }

        private WebSocketClientMD ConvertToMD(ClientWebSocket socket, string disposition) {
            var result = new WebSocketClientMD() {
                Location = this.Parameters.Location,
                Disposition = disposition
            };
            return result;
        }

        /// <summary>
        /// Caller holds the lock and has checked that the idle set is non-empty; HashSet order is
        /// unspecified, so any idle socket may be picked.
        /// </summary>
        private ClientWebSocket GetFirstIdleSocket() {
            var result = _idlesockets.First();
            _idlesockets.Remove(result);
            return result;
        }

        /// <summary>
        /// Caller holds the lock; the returned function awaits the waiter's task, which
        /// TrySatisfyWaiters completes with a socket or an exception.
        /// </summary>
        private Func<Task<ClientWebSocket>> EnqueueWaiter() {
            var waiter = new Waiter();
            _waiters.Enqueue(waiter);
            this.TraceStatus("EnqueueWaiter");
            return () => waiter.Result;
        }

        /// <summary>
        /// Runs as fire-and-forget from Release, so exceptions from connecting are caught here and
        /// passed to the waiter instead of escaping.
        /// </summary>
        private async void TrySatisfyWaiters() {
            for (; ; ) {
                Waiter satisfy;
                Func<Task<ClientWebSocket>> action;
                lock (_syncroot) {
                    // A waiter is dequeued only when it can be served now, either from an idle
                    // socket or with a free slot for a new connection.
                    if (0 < this._waiters.Count && (this.NumberOfSockets < this.MaximumNumberOfSockets || 0 < this._idlesockets.Count)) {
                        satisfy = _waiters.Dequeue();

                        if (0 < this._idlesockets.Count) {
                            var idlesocket = this.GetFirstIdleSocket();
                            action = () => Task.FromResult(idlesocket);
                        } else {
                            var newsocket = new PooledWebSocket(this);
                            this._pendingsockets.Add(newsocket);
                            action = () => Connect(newsocket);
                        }
                    } else {
                        /// Only one caller may be allocated a client web-socket per release because we do one release for each dispose.
                        /// The dispose cannot complete when waiting.
                        break;
                    }
                }

                this.TraceStatus("TrySatisfyWaiters");

                try {
                    var result = await action();
                    satisfy.Signal(result);
                } catch (Exception ex) {
                    // The failure is reported to that waiter alone; the loop then goes on to try
                    // the next queued waiter.
                    ex = ex.PruneToSignificant();
                    this.Warning(true, "W4918-17: WS connection failed: " + ex.Message, ex);
                    satisfy.Fail(ex);
                }
            }
        }
    }
}
