/*
 * Abstract status error for VDB errors, with VdbParameterException as a concrete subtype passing
 * status and message through; neither takes an inner exception.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public abstract class VdbException : StatusException
    {
        public VdbException(DB_STATUS status, string message)
            : base(status, message)
        {
        }
    }

    public class VdbParameterException : VdbException
    {
        public VdbParameterException(DB_STATUS status, string message)
           : base(status, message)
        {
        }
    }
}
