/*
 * Internal callback for when an incoming logical channel has a buffer available.
 */
namespace BRIVOTEC.Network.Sockets.Abstract
{
    interface IChannelContext
    {
        void OnBufferAvailable(IncomingLogicalChannel channel);
    }
}
