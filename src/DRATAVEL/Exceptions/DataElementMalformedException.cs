/*
 * Serializable exception that carries only a message, without code or inner exception.
 */
using System;

namespace DRATAVEL.Exceptions
{
    [Serializable]
    public class DataElementMalformedException : Exception
    {
        public DataElementMalformedException(string message) : base(message) { }
    }
}
