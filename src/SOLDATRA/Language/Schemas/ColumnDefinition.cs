/*
 * A column of a table definition, holding its table, column id and nullability, identity and
 * inline primary key flags; the data type is required and is exposed as the IColumnDefinition data
 * type through the base BucketDataType.
 */
using System;
using Common;
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Schemas
{
	/// <summary>
	/// A declared or dynamic column.
	/// </summary>
	class ColumnDefinition : NamedObject, IColumnDefinition, IColumn
	{
        #region IColumn

        public ITableDefinition Table { get; set; }
		public int ColumnId { get; set; }
		public bool IsNullable { get; set; }
		public bool IsIdentity { get; set; }
		public bool IsInlinePrimaryKey { get; set; }
		#endregion

		public ColumnDefinition(string name, IDataType datatype)
			: base(name, datatype)
		{
			if (datatype == null) throw new ArgumentNullException("datatype");
		}

		public override string ToString()
		{
			// Requires Table to be set, as does GetReparseableString.
			return "COLUMN[" + this.Table.Name + "." + this.Name + "]";
		}
		IDataType IColumnDefinition.DataType { get { return this.BucketDataType; } }
		public override void GetReparseableString(IRewriteContext sb)
		{
			sb.Write(this.Table.Name.SQLIDQuote() + "." + Name.SQLIDQuote());
		}

		public bool IsSameColumn(IColumn other)
		{
			// Columns match only when they share the same table reference and their names are
			// equal.
			if (other.Table == this.Table)
				return other.Name.Equals(this.Name);
			return false;
		}
    }
}
