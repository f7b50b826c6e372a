/*
 * Parser status error fixed to E_OBJECT_EXISTS, leaving Location unset.
 */
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    internal class ObjectExistsException : ParserStatusException
    {
        public ObjectExistsException(string message)
            : base(DB_STATUS.E_OBJECT_EXISTS, message)
        {
        }
    }
}
