/*
 * Internal message-only exception type for an incomplete buffer.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    internal class BufferIncompleteException : Exception
    {
        public BufferIncompleteException(string message) : base(message) { }
    }
}
