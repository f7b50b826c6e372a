/*
 * Status error reported to clients and the base for several client errors, such as
 * APIStatusException and RecordFieldNullException.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class ClientException : StatusException
    {
        public ClientException(DB_STATUS status, string message, Exception inner = null)
            : base(status: status, message: message, inner: inner)
        {
        }
    }
}
