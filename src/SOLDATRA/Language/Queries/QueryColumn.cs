/*
 * Column bound to one table alias, used once a column reference has been resolved. Its name and
 * type come from the column definition, and emission reads the field from the cursor opened for
 * the alias. A static value can be attached with SetConstant, and the column counts as constant
 * once such a value is set or its alias is already selected.
 */
using System;
using System.Linq;
using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Procedures;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Cursor;

namespace SOLDATRA.Language.Queries
{
	// Query columns are used e.g. in conditions like WHERE A.ID = A.PID
	internal class QueryColumn : Bucket, IQueryColumn, IGenerateCode
	{
		// attributes

		public ITableAlias									Alias	{ get; }

		/// <summary>
		/// The table is the alias's resolved table, which is null until the alias is validated.
		/// </summary>
		ITableDefinition IColumn.Table => Alias.Table;

		public IColumnDefinition							Definition	{ get; }

		public string										Name			=> Definition.Name;

		public object										StaticConstant	{ get; private set; }


		// constructors

		public QueryColumn(ITableAlias table, IColumnDefinition column)
		{
			Alias = table ?? throw new ArgumentNullException("table");
			Definition = column ?? throw new ArgumentNullException("column");
		}


		// queries

		public override string ToString()
		{
			return GetReparseableString();
		}


		public void SetConstant(object constant) 
		{
			if(constant == null)
				throw new ArgumentNullException("constant");

			Common.Log.Restraint( "[{0,-30}] R4198-20: SetConstant := [{1}]", this, constant );

			// Another query column is accepted as well. Any value other than a query column,
			// Constant or VariableReference raises an exception.
			if(constant is QueryColumn)
			{ 
			}
			else if(!(constant is Constant) && !(constant is VariableReference))
				throw new Exception("expected constant, got " + constant + ".");

			StaticConstant = constant;
		}


		public override IDataType GetDataType()
		{
			return Definition.DataType;
		}


		public override void GetReparseableString(IRewriteContext sb)
		{
			// Both parts are quoted as identifiers, giving output such as [A].[ID].
			sb.Append(Alias.Name.SQLIDQuote());
			sb.Append(".");
			sb.Append( Name.SQLIDQuote() );
		}


		public bool IsSameColumn(IColumn other)
		{
			// Tables are compared by reference, and names are compared exactly with case
			// sensitivity, unlike the case-insensitive MatchName methods.
			if (Alias.Table != other.Table)
				return false;
			return Name.Equals(other.Name);
		}


		public void Emit(StatementContext context)
		{
			// A cursor for this alias must already exist in the statement context.
			CursorOpen co = context.GetCursor(Alias);
			context.Emit(new CursorGetField(co, Definition));
		}

		protected override bool GetIsConstant() => StaticConstant != null || Alias.IsSelected;
	}
}
