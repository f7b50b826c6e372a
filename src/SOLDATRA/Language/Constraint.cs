/*
 * A named constraint that gathers its columns one at a time through AddObject and is then attached
 * to a table, with an index number, through AddToTable. The column-matching helpers read that same
 * column list.
 */
using System;
using SOLDATRA.Language.Abstract;
using System.Collections.Generic;
using System.Linq;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language
{
	internal abstract class Constraint : NamedObject,IConstraint,ISQLContainer,ISQLResolutionElement
	{
		private List<IColumnName> _columns = new List<IColumnName>();
		/// <summary>
		/// MatchFirstColumn defers to MatchName on the first column and throws
		/// InvalidOperationException when no column has been added. MatchAnyColumn tests Name
		/// equality against every column.
		/// </summary>
		public bool MatchFirstColumn(string name) => Columns.First().MatchName(name);
		public bool MatchAnyColumn(string name) => Columns.Where(c => c.Name == name).Any();
		public abstract IEnumerable<IColumnName> LeafColumns { get; }
		public virtual IReadOnlyList<IColumnName> Columns => _columns;
		public Constraint(string name) : base(name) { }

		#region IConstraint

		public ITableDefinition Table { get; private set; }
		public IRecordLayout LeafRecord { get; set; }
		public IRecordLayout NonLeafRecord { get; set; }
		public int IndexNumber { get; private set; }

		#endregion

		#region ISQLContainer

		/// <summary>
		/// Only IColumnName arguments are accepted; anything else, including null, raises
		/// ArgumentException. Columns keep the order in which they were added.
		/// </summary>
		public void AddObject(object argument)
		{
			IColumnName col = argument as IColumnName;
			if (col != null)
				_columns.Add(col);
			else
				throw new ArgumentException();
		}

		#endregion

		#region ISQLResolutionElement

		/// <summary>
		/// Binding happens once: a constraint that is already on a table throws on a second call.
		/// </summary>
		public void AddToTable(ITableDefinition table,int indexnumber)
		{
			this.IndexNumber = indexnumber;
			if (Table != null)
				throw new Exception("constraint is already part of a table.");

			Table = table;

		}

		#endregion
	}
}
