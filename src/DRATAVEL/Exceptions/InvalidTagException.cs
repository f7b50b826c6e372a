using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception while matching/validating a client's digital signature,
    /// or while parsing the object intentifier of a CMS/PKCS#7 signature.
    /// </summary>
    [Serializable]
    public class InvalidTagException : Exception
    {
        /// <summary>
        /// Raised for both signature-matching and object-identifier parse failures.
        /// </summary>
        public InvalidTagException(string message) : base(message) { }
    }
}
