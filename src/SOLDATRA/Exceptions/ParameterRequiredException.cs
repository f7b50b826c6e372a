/*
 * Status error fixed to E_PARAMETER_MISSING; when the message is null, the inner exception's
 * message is used.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class ParameterRequiredException : StatusException
    {
        public ParameterRequiredException(string message, Exception inner = null)
            : base(DB_STATUS.E_PARAMETER_MISSING, message, inner)
        {
        }
    }
}
