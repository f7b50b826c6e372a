/*
 * Status error with a status chosen by the caller, plus a message and optional inner cause.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class ProcedureNotFoundException : StatusException
    {
        public ProcedureNotFoundException(DB_STATUS status, string message, Exception inner = null)
            : base(status, message, inner)
        {
        }
    }
}
