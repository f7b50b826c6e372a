/*
 * Contract for one connection between a local and a remote address, with state flags, the last
 * error and a StateChanged event. It is driven by Start and Stop and is disposable. Dispatch sends
 * a message and reports the result through a callback that takes an Exception.
 */
using BRIVOTEC.Network.Physical.Elements;
using System;

namespace BRIVOTEC.Network.Abstract
{
    public interface IConnector: IDisposable
    {
        Exception Error { get; }
        bool IsConnected { get; }
        bool IsClosed { get; }
        bool IsFailed { get; }
        bool IsInbound { get; }
        NetworkAddress LocalAddress { get; }

        object LocalEP { get; }
        NetworkAddress RemoteAddress { get; }
        AdapterData RemoteAdapterData { get;  }
        object RemoteEP { get; }

        event EventHandler StateChanged;

        void Start();

        void Dispatch(Message message, Action<Exception> completion);

        void Stop();
    }
}
