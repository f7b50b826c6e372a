/*
 * Named column entry with a sort order, whose name comparison ignores letter case.
 */
using Common;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Queries
{
	internal class ColumnName : NamedObject, IColumnName
	{
		public ColumnName(string name) : base(name)
		{
		}
		public bool MatchName(string name)
		{
			return string.Compare(name, Name, true)==0;
		}
		public SortOrder Order { get; set; }
	}
}
