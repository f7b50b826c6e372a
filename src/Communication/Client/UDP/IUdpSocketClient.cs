using System;
using System.Net;

namespace Communication.Client.UDP
{
    /// <summary>
    /// A UDP socket with begin/end style sending and receiving.
    /// </summary>
    public interface IUdpSocketClient : IDisposable
    {
        /// <summary>
        /// The object the socket works for (for logs).
        /// </summary>
        object Owner { get; set; }

        void Connect(IPEndPoint endpoint);

        void Bind(IPEndPoint endpoint);

        IAsyncResult BeginReceive(Action<IAsyncResult> completion, object state);

        byte[] EndReceive(IAsyncResult ar, ref IPEndPoint remote);

        IAsyncResult BeginSend(byte[] data, int length, Action<IAsyncResult> completion, object state);

        IAsyncResult BeginSend(byte[] data, int length, EndPoint remote, Action<IAsyncResult> completion, object state);

        int EndSend(IAsyncResult ar);

        void Close();
    }
}
