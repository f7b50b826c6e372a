/*
 * Status error fixed to E_PRIMARY_KEY_MISSING whose message names the table quoted; the table
 * argument must not be null.
 */
using Common;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    internal class PrimaryKeyRequiredException : StatusException
    {
        public PrimaryKeyRequiredException(ITableDefinition table)
            : base(DB_STATUS.E_PRIMARY_KEY_MISSING, "E2265-18: missing PRIMARY KEY constraint on table "
                 + table.Name.Quote() + ".")
        {
        }
    }
}
