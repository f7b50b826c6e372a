/*
 * Parser status error fixed to E_OBJECT_NOT_FOUND; the optional source location is stored in
 * Location and may stay null.
 */
using SOLDATRA.LogicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    internal class ObjectNotFoundException : ParserStatusException
    {
        public ObjectNotFoundException(string message, SourceLocation location = null)
            : base(DB_STATUS.E_OBJECT_NOT_FOUND, message)
        {
            Location = location;
        }
    }
}
