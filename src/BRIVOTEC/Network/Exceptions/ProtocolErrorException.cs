/*
 * Internal exception type for protocol errors, carrying only the given message.
 */
using System;

using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Exceptions
{
    internal class ProtocolErrorException : Exception
    {
        public ProtocolErrorException(string message) : base(message) { }
    }
}
