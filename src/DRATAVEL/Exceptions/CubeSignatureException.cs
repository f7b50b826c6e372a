using System;

using DRATAVEL.Data;
using DRATAVEL.Exceptions.Abstract;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception while matching/validating a client's digital signature.
    /// </summary>
    [Serializable]
    public class CubeSignatureException : CubeException
    {
        /// <summary>
        /// The code is always BadSignature, whichever overload path is taken.
        /// </summary>
        public CubeSignatureException(string message, Exception inner = null) : base(message, ErrorStatusCode.BadSignature, inner)
        {
        }
    }
}
