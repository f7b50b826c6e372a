using System.Collections.Generic;
using System.Linq;

using SOLDATRA.Language;
using SOLDATRA.Language.DQL;
using SOLDATRA.Language.Queries;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.QueryPlanning {
    /// <summary>
    /// To be able to know if a sort step is required, we need to convert the given ordering into a list of columns
    /// and then eliminate as many values from the list as possible as we build up the query plan.
    /// </summary>
    internal class OrderingColumns {
        public int Count => _columns.Count;

        public OrderingColumns(IEnumerable<IQueryColumn> columns) {
            _columns = columns.ToList();
        }

        /// <summary>
        /// Removes leading sort columns in index column order while they belong to this alias. An
        /// index column that does not match is skipped without removing anything. For example, with
        /// index (a,b) and sort (b), column a is skipped and b is removed.
        /// </summary>
        public void RemoveMatches(ITableAlias stable, IConstraint sindex) {
            IEnumerator<IColumnName> columnIndex = sindex.Columns.GetEnumerator();

            while (true) {
                IQueryColumn current = _columns.FirstOrDefault();
                if (current == null) {
                    break;
                }

                // A sort column from another table blocks any further matching, because the first
                // remaining column must come from the table being added.
                if (!ReferenceEquals(stable, current.Alias)) {
                    break;
                }

                if (!columnIndex.MoveNext()) {
                    break;
                }

                if (!columnIndex.Current.MatchName(current.Name)) {
                    continue;
                }

                _columns.RemoveAt(0);
            }
        }

        #region PRIVATE

        private List<IQueryColumn> _columns;

        #endregion
    }
}
