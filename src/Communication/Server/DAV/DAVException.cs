using System;

using Communication.Interfaces;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Ends a DAV request with the given HTTP status.
    /// </summary>
    public class DAVException : Exception, IHttpExceptionStatus
    {
        public int Status { get; }

        public DAVException(int status, string message = null)
            : base(message ?? "E4327-20: DAV request answered with status " + status + ".")
        {
            Status = status;
        }
    }
}
