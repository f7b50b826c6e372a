/*
 * Internal delegate that maps one response message to a sequence of messages.
 */
using BRIVOTEC.Network;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Network
{
    delegate IEnumerable<Message> ResponseHandler(Message response);
}
