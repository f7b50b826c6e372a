using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class RaiseErrorException : StatusException
    {
        /// <summary>
        /// The message shows the status through its enum name.
        /// </summary>
        public RaiseErrorException(DB_STATUS status)
            : base(status, "E4735-13: database statement error (" + status.ToString() + ").")
        {
        }
    }
}
