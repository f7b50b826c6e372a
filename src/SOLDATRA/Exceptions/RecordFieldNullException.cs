/*
 * Client error fixed to E_RECORD_FIELD_NULL, carrying only the message given by the caller.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    [Serializable]
    public class RecordFieldNullException : ClientException
    {
        public RecordFieldNullException(string message)
            : base(DB_STATUS.E_RECORD_FIELD_NULL, message)
        {
        }
    }
}
