/*
 * A unique-key constraint whose leaf columns are its own columns followed by any primary-key
 * columns it does not already name.
 */
using SOLDATRA.Extensions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Constraints
{
    using System.Collections.Generic;
    using System.Linq;

	// CONSTRAINT name UNIQUE ( column_list )

    class UniqueKeyConstraint : Constraint
    {
		public UniqueKeyConstraint(string name) : base(name)
		{
		}

        /// <summary>
        /// Example: unique (b) on a table with primary key (a, b) yields b, then a. Table must have
        /// a primary key when this runs.
        /// </summary>
        public override IEnumerable<IColumnName> LeafColumns
        {
            get 
            {
                var clist = Columns;
                // ToList makes a new list, so the RemoveAll calls below never alter the primary
                // key's own column collection.
                var plist = Table.PrimaryKey.Columns.ToList();
                foreach (var c in clist)
                    plist.RemoveAll(p => p.MatchName(c.Name));
                return clist.Concat(plist); 
            }
        }
    }
}
