/*
 * One occurrence of a table in a statement, named by its alias or else by the table's own name.
 * Validation resolves the table name once and registers the alias with the enclosing procedure as
 * a table lock: shared for SELECT, exclusive otherwise. Column lookups create one QueryColumn per
 * name and cache it, so repeated references share one object. Join handling records the outer join
 * type and the aliases this one depends on. CanSelect turns true once all of those are selected,
 * and SetSelected may be called only once.
 */
using Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Procedures;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.QueryPlanning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace SOLDATRA.Language.Queries
{
	internal class TableAlias : Bucket, ITableAlias, ISQLResolutionElement
	{
		// attributes

		private readonly object								_tablename;
		private List<ISearchArgument>						_sarglist;
		private Dictionary<string, QueryColumn>				_querycolumns;
		private readonly HashSet<ITableAlias>				_dependontables;
		private readonly Lazy<IQueryTable>					_querytable;
		private ITableDefinition							_table;
		private object										_origin;
		private string										_alias;
		/// <summary>
		/// Shared by all instances. Each constructor increments it atomically, so IDs start at 1
		/// and stay unique across threads.
		/// </summary>
		private static int									_seed;

		public int											ID { get; }
		public ITableDefinition								Table => _table;		// null if not validated

		public TableAction									Action { get; }
		/// <summary>
		/// True when there are no dependencies, because All is true on an empty set.
		/// </summary>
		public bool											CanSelect => DependOnTables.All(t => t.IsSelected);

		public string										Name
		{			// alias if given, otherwise the table name
			// Without an alias this needs a validated table, since Table is null before Validate.
			get => _alias==null ? Table.Name : _alias; 
			set => _alias=value;
		}
		
		public JoinType										JoinType { get; private set; }

		public bool											IsSelected { get; private set; }
		public bool											IsOuter => (JoinType & JoinType.Outer) != 0;
		public bool											HasAlias => _alias!=null;
		public bool											IsKeyUpdate { get; set; }
		public bool											RequireSpooler { get; set; }

		public double										EstimatedRowCount => Math.Exp(1);

		public IReadOnlyCollection<ITableAlias>				DependOnTables => _dependontables;

		public object										Origin => _origin;


		// constructors

		public TableAlias(object tablename, TableAction action = TableAction.SELECT)
		{
			ID = Interlocked.Increment(ref _seed);

			_tablename = tablename;
			_sarglist = new List<ISearchArgument>();
			_querycolumns = new Dictionary<string, QueryColumn>();
			// The query table is created on first request and reused afterwards.
			_querytable = new Lazy<IQueryTable>(() => new QueryTable(this));
			_dependontables = new HashSet<ITableAlias>();
			Action = action;
		}
				

		public override string ToString()
		{
			// Before validation the text shows the alias and the raw name, for example
			// TableAlias(X: unresolved: T).
			if(_table==null)
				return "TableAlias(" + (_alias ==null ? null : (_alias + ": ")) + "unresolved: " + _tablename + ")";

			return GetReparseableString();
		}

		public IQueryTable GetQueryTable() => _querytable.Value;
		
		public IQueryColumn GetQueryColumn(object argument, bool throwif = true)
		{
			string colname;
			if(argument is ColumnReference cr)
				colname = cr.Name;
			else if(argument is IColumnDefinition cd)
				colname = cd.Name;
			else if(argument is ColumnName cf)
				colname = cf.Name;
			else if(argument is string s)
				colname = s;
			else
				throw new System.NotSupportedException($"E4218-20: column lookup argument [{argument}] was not accepted.");

			QueryColumn qc;
			// The cache uses the default string comparer, so names differing only in case are
			// separate keys.
			if(!_querycolumns.TryGetValue(colname, out qc))
			{
				// Requires Validate to have set Table.
				IColumnDefinition itc = Table.GetColumn(colname);
				if(itc != null)
				{ 
					qc = new QueryColumn(this, itc);
					_querycolumns.Add(colname, qc);
				}
				else
				{
					// When throwif is false, a missing column returns null and nothing is cached.
					if(throwif)
						throw new ObjectNotFoundException("E4208-06: column " + colname.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " not found on table [" + Table.Name + "].");
					qc = null;
				}
			}
			return qc;
		}
			
		public void SetOrigin(object origin)
		{
			// Only the first non-null origin is kept; later calls do not replace it.
			_origin = _origin?? origin;
		}

		public void SetSelected()
		{
			RuntimeChecking.Check(!IsSelected, "E4198-21: table can be selected only once.");
			IsSelected = true;
		}


		public void SetJoinType(JoinType jointype)
		{
			JoinType = jointype & JoinType.Outer;	// Cartesian product ignored.
		}

		public void SetDependOn(IEnumerable<ITableAlias> aliases)
		{
			// Dependencies accumulate across calls, and the set drops duplicates.
			foreach(ITableAlias a in aliases)
				_dependontables.Add(a);
		}


		LOCK_TYPE ILockRequest.LockType => LOCK_TYPE.LockTable;

		/// <summary>
		/// SELECT takes a shared lock; every other action takes an exclusive one.
		/// </summary>
		LOCK_MODE ILockRequest.LockMode => Action==TableAction.SELECT ? LOCK_MODE.LOCK_SHARED : LOCK_MODE.LOCK_EX;

		int ILockRequest.SchemaID => Table.Schema.ID;

		int ILockRequest.TableID => Table.ID;



		// compile-time

		public bool MatchName(string name)
		{
			return string.Compare(name, Name, true) == 0;
		}


		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(Table.Name.SQLIDQuote());
			if(HasAlias)
			{ 
				sb.Write(" AS ");
				sb.Write(_alias.SQLIDQuote());
			}
		}


		public override void Validate(ISQLResolutionContext nc)
		{
			// Resolution runs once, so later calls keep the table and do not register locks again.
			if(_table == null)
			{ 
				// lock tables:
				_table = nc.GetTable(_tablename);
				// The context must yield a Procedure. Otherwise E4415-03 is raised after the table
				// has already been stored.
				if(nc.GetProcedure(null) is Procedure p)
					p.RegisterLocks(new ILockRequest[] { this });
				else
					throw new NotSupportedException($"E4415-03: cannot resolve in [{nc}].");
			}
		}


		public IColumn GetColumn(object columnname)
		{
			// Uses the default throwif, so a missing column throws.
			return GetQueryColumn(columnname);
		}

	}

}
