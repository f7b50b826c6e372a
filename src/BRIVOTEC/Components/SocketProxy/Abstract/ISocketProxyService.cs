/*
 * An internal view of a socket proxy: its adapter, address, buffer size and processing flag, plus
 * message sending and generic event queueing.
 */
using BRIVOTEC.Network;

namespace BRIVOTEC.Components.SocketProxy.Abstract
{
    internal interface ISocketProxyService
    {
        INetworkAdapter Adapter { get; }
        NetworkAddress Address { get; }
        int BufferSize { get; }
        bool IsProcessing { get; }
        void Send(BRIVOTEC.Network.Message message);
        E QueueEvent<E>(E e);
    }
}
