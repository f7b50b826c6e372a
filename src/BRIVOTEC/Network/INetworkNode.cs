/*
 * A network node: its address, and a Transact call that turns one message into a sequence of
 * messages.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network
{
    public interface INetworkNode
    {
        NetworkAddress Address { get; }

        IEnumerable<Message> Transact(Message message);
    }
}
