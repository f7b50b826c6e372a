/*
 * CubeException subclass whose message-only constructor leaves Code as Unspecified, while the
 * second constructor passes the given code through.
 */
using System;

using DRATAVEL.Data;
using DRATAVEL.Exceptions.Abstract;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Database SQL exception.
    /// </summary>
    [Serializable]
    public class CubeDatabaseException : CubeException
    {
        public CubeDatabaseException(string message) : base(message)
        {
        }

        public CubeDatabaseException(string message, ErrorStatusCode code) : base(message, code)
        {
        }
    }
}
