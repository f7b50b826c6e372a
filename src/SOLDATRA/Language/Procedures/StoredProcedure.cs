/*
 * A concrete Procedure for a named stored procedure, adding nothing to the base.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Procedures
{
    internal class StoredProcedure : Procedure
    {
        public StoredProcedure(ISQLResolutionContext parent, IQualifiedName procname, int id=-1)
            : base(parent, procname, id)
        {
        }
    }
}
