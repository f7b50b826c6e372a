using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class RaiseErrorException : StatusException
    {
        /// <summary>
        /// The message shows the status through its enum name, and the statement's own message
        /// (RAISERROR's) where one came with it.
        /// </summary>
        public RaiseErrorException(DB_STATUS status, string message = null)
            : base(status, "E4735-13: database statement error (" + status.ToString() + ")" + (message == null ? "." : ": " + message))
        {
        }
    }
}
