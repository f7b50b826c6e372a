using System;
using System.Threading.Tasks;

namespace Communication.Client.WebSocket.Pooling {
    /// <summary>Is an object which co-ordinates a waiter and client-web-socket provider.</summary>

    internal class Waiter
    {
        private readonly TaskCompletionSource<ClientWebSocket> _completion;

        /// <summary>
        /// Task which a waiter uses to await
        /// </summary>
        public Task<ClientWebSocket> Result { get => this._completion.Task; }

        public Waiter()
        {
            // Completed exactly once, by Signal or Fail; a second call would throw.
            _completion = new TaskCompletionSource<ClientWebSocket>();
        }

        /// <summary>Provides a client web-socket for a waiter to consume.</summary>
        public void Signal(ClientWebSocket result) => _completion.SetResult(result);

        /// <summary>Instructs a waiter that the provider will not produce result.</summary>
        public void Fail(Exception ex) => _completion.SetException(ex);
    }
}
