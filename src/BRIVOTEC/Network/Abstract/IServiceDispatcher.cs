/*
 * Registers a node with a predicate that selects the messages for it.
 */
using System;

namespace BRIVOTEC.Network.Abstract
{
    public interface IServiceDispatcher
    {
        void RegisterService(INetworkNode node, Func<Message, bool> selector);
    }
}
