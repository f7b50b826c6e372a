/*
 * Abstract base exception that pairs the message with an ErrorStatusCode; the four constructors
 * differ only in whether a code and an inner exception are given, and those without a code fall
 * back to ErrorStatusCode.Unspecified.
 */
using System;

using DRATAVEL.Data;

namespace DRATAVEL.Exceptions.Abstract
{
    /// <summary>
    /// Models a standardized exception that reports a CUBE-specific error code.
    /// </summary>
    [Serializable]
    public abstract class CubeException : Exception
    { 
        public CubeException(string message)
        : base(message)
        { 
            // Code has only a getter, so a constructor is the one place it can be set.
            this.Code = ErrorStatusCode.Unspecified;
        }

        public CubeException(string message, ErrorStatusCode code)
        : base(message)
        { 
            this.Code = code;
        }

        public CubeException(string message, ErrorStatusCode code, Exception inner) : base(message, inner)
        { 
            this.Code = code;
        }

        public CubeException(string message, Exception inner)
        : base(message, inner)
        {
            this.Code = ErrorStatusCode.Unspecified;
        }

        /// <summary>
        /// The error code value.
        /// </summary>
        public ErrorStatusCode Code { get; }
    }
}
