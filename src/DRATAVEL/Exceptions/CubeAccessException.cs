using System;
using System.Net.Http;
using DRATAVEL.Data;
using DRATAVEL.Exceptions.Abstract;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Client exception that is thrown when an attempt to access an item failed.
    /// </summary>
    [Serializable]
    public class CubeAccessException : CubeException
    {
        /// <summary>
        /// The error code stays Unspecified, since this uses the message-and-inner base
        /// constructor.
        /// </summary>
        public CubeAccessException(string message, Exception inner = null)
        : base(message, inner)
        { }
    }
}
