
/*
 * Internal hook that answers whether relaying is wanted for a given message.
 */
namespace BRIVOTEC.Network.Abstract
{
    interface ILogicalRouteOptions
    {
        bool WantRelay(Message message);
    }
}
