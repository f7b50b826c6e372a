
/*
 * Public hook that answers whether relaying is wanted for a given message.
 */
namespace BRIVOTEC.Network.Abstract
{
    public interface INetworkNodeOptions
    {
        bool WantRelay(Message message);
    }
}
