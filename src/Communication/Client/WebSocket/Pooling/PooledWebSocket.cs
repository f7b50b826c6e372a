namespace Communication.Client.WebSocket.Pooling {
    /// <summary>
    /// A disposable client web-socket that is part of a connection pool.
    /// Return it after use by invoking Dispose.
    /// </summary>

    internal class PooledWebSocket : ClientWebSocket
        {
            protected sealed override System.Net.Security.RemoteCertificateValidationCallback CertificateValidator {
                // A per-entry validator takes precedence over the socket's default.
                get { return Entry.CertificateValidator ?? base.CertificateValidator; }
            }

            private WebSocketPoolEntry Entry { get; }

            public PooledWebSocket(WebSocketPoolEntry entry)
                : base(entry.Parameters)
                {
                    Entry = entry;
                }

            /// <summary>Releases a client web-socket instance to the pool for re-use.</summary>
            protected override void Dispose(bool disposing)
                {
                    // Only when the entry reports the socket will not be reused is the underlying
                    // socket disposed; otherwise it stays open in the idle set.
                    if (Entry.Release(this, reuse: this.IsConnected, error: this.Error))
                        {
                            base.Dispose(disposing);
                        }
                }

            protected override void OnEnterClosed()
                {
                    // A socket that closes is removed from the pool and never reused.
                    if (Entry.Release(this, false, null)) {
                        base.OnEnterClosed();
                    }
                }
    }
}
