/*
 * Status error for block device failures, passing status, message and optional inner exception to
 * StatusException unchanged.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class BlockDeviceException : StatusException
    {
        public BlockDeviceException(DB_STATUS status, string message, Exception inner = null)
            : base(status: status, message: message, inner: inner)
        {
        }
    }
}
