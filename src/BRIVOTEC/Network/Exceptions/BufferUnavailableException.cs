/*
 * Internal message-only exception type for an unavailable buffer.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class BufferUnavailableException : Exception
    {
        public BufferUnavailableException(string message) : base(message) { }
    }
}
