/*
 * Status error taking only a status and a message, with no inner exception.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class EngineException : StatusException
    {
        public EngineException(DB_STATUS status, string message)
           : base(status, message)
        {
        }
    }
}
