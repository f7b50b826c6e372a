/*
 * Represents a DELETE statement: the constructor registers the target table with the DELETE
 * action, and the class renders the statement back into SQL text.
 */
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.DML
{
    using System.Linq;
    using Extensions;
    
    sealed class DeleteStatement : DMLStatement
    {
        #region constructor

        public DeleteStatement(object tablename)
        {
            SetAffectedTable(new TableAlias(tablename, TableAction.DELETE));
        }

        #endregion

        #region override
        
        /// <summary>
        /// The first entry of Tables is written as the target, and any further tables follow FROM,
        /// separated by commas. Example: tables t, u, v with a condition render as "DELETE t FROM
        /// u, v WHERE ...". WHERE is written only when Condition is not empty.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            var tables = Tables;
            ITableAlias first = tables.First();

            sb.Write("DELETE ");
            sb.Write(first);

            if( tables.Skip(1).Any() )
            {
                sb.Append(" FROM ");
                var separator = "";
                foreach (var item in tables.Skip(1))
                {
                    sb.Append(separator);
                    sb.Write(item);
                    separator = ", ";
                }
            }

            if (!Condition.IsEmpty)
            {
                sb.Append(" WHERE ");
                sb.Write(Condition);
            }
        }

        #endregion
    }
}
