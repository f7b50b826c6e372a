/*
 * Pairs a relay message with its completion call, which receives the send error.
 */
using BRIVOTEC.Network.Physical;
using System;

namespace BRIVOTEC.Network.Sockets.Abstract
{
    interface IMessageSendContext
    {
        RelayMessage Message { get; }

        void Complete(Exception error);
    }
}
