/*
 * Represents an INSERT statement. The target columns are either an explicit name list or all
 * non-identity columns of the table, and they are resolved lazily on first use. Values come either
 * from a source query's select list or from the statement's own Values. Validate checks that the
 * value count matches the column count and zips both into ColumnValueBinding pairs, and those
 * pairs drive the reparseable output. SetColumns and SetSourceStatement must be called before
 * Validate, and rendering needs Validate to have run first, because Pairs stays null until then.
 */
namespace SOLDATRA.Language.DML
{
    using Abstract;
    using Common;
    using Diagnostics;
    using Expressions;
    using Exceptions;
    using LogicalSchema;
    using Op.Stack;
    using Queries;
    using Statements.Abstract;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DQL;
    using Extensions;
    
    sealed class InsertStatement : DMLStatement, ISQLResolutionElement
    {
        #region data

        private IEnumerable<ColumnValueBinding> _pairs;
        private SelectStatement _query;

        #endregion

        #region constructor

        public InsertStatement(object tablename)
        {
            // The target is registered with TableAction.UPDATE.
            SetAffectedTable(new TableAlias(tablename, TableAction.UPDATE));

            // Resolution is deferred until Columns is first read and then cached. A later
            // SetColumns call does not change the already-resolved columns.
            _columns = new Lazy<IColumnDefinition[]>(ValidateColumns);
        }
	
        #endregion
	
        #region properties
        
        public ColumnNameList ColumnNames { get; private set; }

        private readonly Lazy<IColumnDefinition[]> _columns;

        protected IColumnDefinition[] Columns { get { return _columns.Value; } }

        public IEnumerable<ColumnValueBinding> Pairs { get { return _pairs; } }

        public DataQueryStatement Source { get; set; }

        #endregion

        #region methodsz

        /// <summary>
        /// Allowed only while ProcedureRC is null.
        /// </summary>
        public void SetColumns(ColumnNameList argument)
        {
            RuntimeChecking.Check( ProcedureRC == null );
            ColumnNames = argument;
        }

        /// <summary>
        /// The source query can be set only once, and only while ProcedureRC is null.
        /// </summary>
        public void SetSourceStatement(DataQueryStatement argument)
        {
            RuntimeChecking.Check( ProcedureRC == null );
            RuntimeChecking.Check( Source == null );
            Source = argument;
        }

        /// <summary>
        /// Without an explicit list, every table column except identity columns is taken, in table
        /// order. Otherwise each listed name is looked up in order, and unknown names throw
        /// E5015-14.
        /// </summary>
        private IColumnDefinition[] ValidateColumns()
        {
            RuntimeChecking.Check(ProcedureRC != null);

            // .. get all columns
            IColumnDefinition[] ret;
            if( ColumnNames == null )
            {
                ret = AffectedTable.Table.Columns
                    .Where( c=> !c.IsIdentity)
                    .ToArray();
            }
            else
            {
                ret = ColumnNames
                    .Select(ValidateColumn)
                    .ToArray();
            }

            return ret;
        }

        private IColumnDefinition ValidateColumn(IColumnName name)
        {
            var ret = AffectedTable.Table.GetColumn(name.Name);
            if (ret == null)
                throw new ParserException("E5015-14: column " + name.Name.Quote() + " unresolved.");
            return ret;
        }

        #endregion

        #region override

        /// <summary>
        /// Does work only when ProcedureRC is null. A source query is validated through ncschema
        /// and cast to SelectStatement, so a source of any other type throws InvalidCastException.
        /// Literal values are validated against the statement itself as the context, not against
        /// ncschema.
        /// </summary>
        public override void Validate(ISQLResolutionContext ncschema)
        {
            if (ProcedureRC == null)
            {
                base.Validate(ncschema);

                Bucket[] values;

                if (Source != null)
                {
                    _query = (SelectStatement)ncschema.Validate(Source);
                    values = _query.Values.ToArray();
                }
                else
                {
                    values = Values.Select( v => this.ValidateBucket(v) ).ToArray();
                }

                // must match the columns
                if (Columns.Length != values.Count())
                    throw new ParserException("E2619-21: INSERT statement for table " + AffectedTable.Name.SQLIDQuote() + " does not match the number of columns.");

                // ToList materialises the bindings once, so Pairs does not re-run the iterator or
                // create new binding objects on each read.
                _pairs = CreateColumnBindings(values).ToList();
            }
        }

        protected override QueryPlanning.Plan ValidateQueryPlan()
        {
            return null;
        }

        /// <summary>
        /// The source query's variables are allocated after the base statement's.
        /// </summary>
        public override void AllocateVariables(StatementContext context)
        {
            base.AllocateVariables(context);
            Source?.AllocateVariables(context);
        }

        /// <summary>
        /// Example output: "INSERT t (a, b) VALUES (1, 2)", or "INSERT t (a, b) SELECT ..." when a
        /// source query exists. Column names come from the validated pairs.
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            string delim = string.Empty;

            sb.Write("INSERT ");
            sb.Write(AffectedTable);
            sb.Write(" (" + Pairs.Select(p => p.Column.Name).ToSeparatorList() + ")");

            if( Source == null)
            {
                sb.Write(" VALUES (");

                foreach (var item in _pairs.Select(p => p.Value))
                {
                    sb.Write(delim);
                    sb.Write(item);
                    delim = ", ";
                }
                sb.Write(")");
            }
            else
            { 
                sb.Write(" ");
                sb.Write(Source);
            }
        }

        /// <summary>
        /// Pairs columns and values by position, so the order of the column list decides which
        /// value goes where.
        /// </summary>
        private IEnumerable<ColumnValueBinding> CreateColumnBindings(Bucket[] values)
        {
            for (int i=0; i< Columns.Length; ++i)
                yield return new ColumnValueBinding(Columns[i], values[i]);
        }
        #endregion
    }
}
