using System;

using DRATAVEL.Exceptions.Abstract;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception thrown while in the client's configuration system.
    /// </summary>
    [Serializable]
    public class CubeConfigurationException : CubeException
    {
        /// <summary>
        /// The error code stays Unspecified through the message-and-inner base constructor.
        /// </summary>
        public CubeConfigurationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
