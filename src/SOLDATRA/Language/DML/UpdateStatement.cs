/*
 * Represents an UPDATE statement together with a small parser for comma-separated value lists.
 * Validate turns each SET item into a ColumnValueBinding and marks the target as a key update when
 * any table index contains an updated column. ValidatePlan then decides whether the target needs a
 * spooler. ValueListSyntax reads expressions separated by commas.
 */
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.DML
{
    using System.Linq;
	using Exceptions;
    using Extensions;
    using QueryPlanning;
    using QueryPlanning.Plans;
    
    sealed class UpdateStatement : DMLStatement
    {
        #region constructor

        public UpdateStatement(object tablename)
        {
            SetAffectedTable(new TableAlias(tablename, TableAction.UPDATE));
        }
	
        #endregion

        #region override

        /// <summary>
        /// Example output: "UPDATE t SET a = 1, b = 2 FROM u WHERE ...". Tables after the first
        /// follow FROM, and WHERE is written whenever Condition is non-null.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            var tables = Tables;
            ITableAlias first = tables.First();
            sb.Append("UPDATE ");
            ((ISQLRewriteElement)first).GetReparseableString(sb);

            sb.Append(" SET ");
            string delim = string.Empty;
            foreach (var item in Values)
            {
                sb.Append(delim);
                item.GetReparseableString(sb);
                delim = ", ";
            }

            if (tables.Skip(1).Any())
            {
                sb.Append(" FROM ");
                delim = string.Empty;
                foreach (var item in tables.Skip(1))
                {
                    sb.Append(delim);
                    ((ISQLRewriteElement)item).GetReparseableString(sb);
                    delim = ", ";
                }
            }

            if ( null != Condition )
            {
                sb.Append(" WHERE ");
                Condition.GetReparseableString(sb);
            }
        }

        /// <summary>
        /// Order is base validation, then the target table, then each SET item, then the condition.
        /// Values and the condition are validated with the statement itself as the context.
        /// </summary>
        public override void Validate(ISQLResolutionContext ncschema)
        {
            base.Validate(ncschema);

            ncschema.Validate(AffectedTable);

            for (int i = 0; i < Values.Count; ++i)
            {
                object r = Values[i];

                // Validation may replace the item, so the result is type-checked here and written
                // back at the end of the loop. A result that is not a ColumnValueBinding throws
                // E2431-02.
                r = ISQLResolutionContextExtensions.Validate(this, r);
                if (!(r is ColumnValueBinding))
                    throw new ParserException("E2431-02: SQL expected [ColumnValueBinding], got [" + r.GetType().Name + "].");

                ColumnValueBinding pair = (ColumnValueBinding)r;
                // IsKeyUpdate becomes true once any index matches the column, and this loop never
                // sets it back to false.
                foreach (var index in AffectedTable.Table.Indexes)
                {
                    if (index.MatchAnyColumn(pair.Column.Name))
                        AffectedTable.IsKeyUpdate = true;
                }

                Values[i] = pair;
            }

            Condition?.Validate(this);
        }

        /// <summary>
        /// The plan must be a NestedIteration, or the cast throws. A spooler is required when key
        /// columns change and the target scan is estimated at more than one row. Otherwise it is
        /// required only when another alias in Tables refers to the same table, as in UPDATE t ...
        /// FROM t AS t2.
        /// </summary>
        protected override Plan ValidatePlan(Plan argument)
        {
            NestedIteration plan = (NestedIteration)argument;
            ITableAlias table = AffectedTable;
            Iteration result = plan.QueryScan(table);

            if (table.IsKeyUpdate && result.EstimatedRowCount > 1)
                table.RequireSpooler = true;
            else
            {
                table.RequireSpooler = Tables.Any(
                    e => !ReferenceEquals(e, table) && ReferenceEquals(e.Table, table.Table)
                    );
            }
            
            return plan;
        }
        #endregion
    }

    /// <summary>
    /// Parses a comma-separated expression list. CanBeEmpty decides whether a list that starts with
    /// a closing bracket is accepted.
    /// </summary>
    sealed class ValueListSyntax
    {
        public ValueListSyntax(bool canbeempty = false)
        {
            CanBeEmpty = canbeempty;
        }

        public bool CanBeEmpty { get; }

        public ValueList Parse(ISQLParserContext reader)
        {
            return Parse(new ValueList(), reader);
        }

        /// <summary>
        /// A null list is replaced with a new one. If the closing bracket matches first, the list
        /// stays empty and the call throws unless CanBeEmpty is set. Otherwise expressions are read
        /// until no comma follows: "1, 2)" adds two expressions.
        /// </summary>
        public ValueList Parse(ValueList list, ISQLParserContext reader)
        {
            list = list ?? new ValueList();
            if( reader.Match(typeof(Tokens.BracketClose)) )
            {
                if( !CanBeEmpty )
                    throw new Exceptions.ParserSyntaxErrorException(reader.Location, "value collection cannot be empty.");
            }
            else
            { 
                do
                {
                    list.Add(reader.ParseExpression());
                }
                while (reader.Read<Tokens.Comma>());
            }
            return list;
        }
    }
}
