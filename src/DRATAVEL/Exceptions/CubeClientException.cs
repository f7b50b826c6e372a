using System;
using System.Net.Http;
using System.Linq;
using DRATAVEL.Data;
using DRATAVEL.Exceptions.Abstract;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Server exception that is thrown when an attempt to access an item failed.
    /// </summary>
    [Serializable]
    public class CubeClientException : CubeException
    {
        /// <summary>
        /// Server response text corresponding to this exception if it resulted from an HTTP GET/PUT.
        /// </summary>
        public String ResponseText { get; }

        /// <summary>
        /// The response text is optional and stays null when the failure did not come from an HTTP
        /// response body.
        /// </summary>
        public CubeClientException(string message, Exception inner = null, String responsetext = null) : base(message, inner)
        {
            // Kept separately from the message so the raw server text is not lost.
            this.ResponseText = responsetext;
        }
    }
}
