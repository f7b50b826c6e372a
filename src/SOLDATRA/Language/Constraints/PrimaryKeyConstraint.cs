/*
 * A primary-key constraint whose leaf columns cover every column of its table, not only the key
 * columns.
 */
namespace SOLDATRA.Language.Constraints
{
    using LogicalSchema;
    using System.Collections.Generic;
    using System.Linq;
    using Queries;
	using Extensions;

    class PrimaryKeyConstraint : Constraint
	{
        public PrimaryKeyConstraint(string name) : base(name)
		{
		}

        public override IEnumerable<IColumnName> LeafColumns
        {
            get
            {
                // Yields one name per table column, in table order. Where the constraint lists a
                // matching name, that name object is reused; otherwise a new ColumnName is made.
                // Example: table (a, b, c) with key (b) gives new a, the constraint's b, new c.
                // Table is read when the getter runs, while Columns is searched lazily during
                // enumeration.
                return Table.Columns.Select(
                        (c) =>
                        {
                            IColumnName cn =
                                Columns.Where(n => n.MatchName(c.Name)).FirstOrDefault();
                            if (null == cn)
                                cn = new ColumnName(c.Name);
                            return cn;
                        });
            }
        }
    }
}
