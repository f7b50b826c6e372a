/*
 * Serializable message-only exception; no inner exception can be attached.
 */
using System;

namespace DRATAVEL.Exceptions
{
    [Serializable]
    public class DataElementTypeException : Exception
    {
        public DataElementTypeException(string message) : base(message) { }
    }
}
