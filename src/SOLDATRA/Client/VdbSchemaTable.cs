using System;
using System.Data;
using System.Data.Common;
using SOLDATRA.Records;

namespace SOLDATRA.Client
{
    /// <summary>
    /// The schema table of a record set as IDataReader.GetSchemaTable gives it: one row a field
    /// with its name, ordinal, .NET type, size and nullability.
    /// </summary>
    internal class VdbSchemaTable : DataTable
    {
        public VdbSchemaTable(RecordSet set) : base("SchemaTable")
        {
            Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));

            foreach (var field in set.Layout.Fields)
            {
                Rows.Add(field.Name, field.FieldIndex, field.DataType.GetRuntimeType(),
                    field.DataType.HasLengthSpecification ? field.DataType.MaximumLength : field.DataType.FixedPartLength, true);
            }
        }
    }
}
