/*
 * Serializable exception with a message-only constructor and no error code.
 */
using System;

namespace DRATAVEL.Exceptions
{
    [Serializable]
    public class DataElementRequiredException : Exception
    {
        public DataElementRequiredException(string message) : base(message) { }
    }
}
