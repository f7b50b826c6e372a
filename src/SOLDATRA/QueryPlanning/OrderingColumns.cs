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

        public OrderingColumns(IEnumerable<OrderingValue> columns) {
            _columns = columns.ToList();
        }

        /// <summary>
        /// Removes leading sort columns in index column order while they belong to this alias. An
        /// index column that does not match is skipped without removing anything. For example, with
        /// index (a,b) and sort (b), column a is skipped and b is removed. A column is removed only
        /// while the cursor gives its order: the index's own order read forward, the opposite one
        /// read in reverse.
        /// </summary>
        public void RemoveMatches(ITableAlias stable, IConstraint sindex, bool reverse) {
            IEnumerator<IColumnName> columnIndex = sindex.Columns.GetEnumerator();

            while (true) {
                OrderingValue value = _columns.FirstOrDefault();
                if (value == null) {
                    break;
                }
                IQueryColumn current = (IQueryColumn)value.Expression;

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

                if ((columnIndex.Current.Order == value.Order) == reverse) {
                    break;
                }

                _columns.RemoveAt(0);
            }
        }

        #region PRIVATE

        private List<OrderingValue> _columns;

        #endregion
    }
}
