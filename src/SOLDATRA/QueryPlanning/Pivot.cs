using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.QueryPlanning {
    /// <summary>
    /// A pivot serves as a meaningful indexed access operation.  
    /// Applying to a query plan select, it shows a single table when multiple search argument to an index.
    /// Applying to a query plan join, it serves as a candidate to join with.
    /// </summary>
    internal class Pivot : IPivot {
        /// <summary>
        /// A run of search arguments on the leading columns of one index of one table alias, used
        /// as a candidate access path.
        /// </summary>
        public IConstraint Index { get; }
        public ITableAlias Table { get; }

        public IEnumerable<object> Values => _arglist.Select( a => a.Value );
        public double Selectivity => ComputeSelectivity();

        public bool IsUnique => GetIsUnique();
        public IEnumerable<ISearchArgument> SearchArguments => _arglist;

        public CursorDirection Direction { get; set; }
        public int ColumnCount => _arglist.Count;
        public int OrderMatch { get; set; }

        private readonly List<ISearchArgument> _arglist = new List<ISearchArgument>();

        public Pivot(ISearchArgument sarg, IConstraint index) {
            Table = sarg.Column.Alias;
            Index = index;
            _arglist.Add(sarg);
        }

        public string ToDebugString() {
            StringBuilder result = new StringBuilder();
            result.AppendFormat(" {0,10:0.00000}",Selectivity);
            result.AppendFormat(" {0,-10}", Table.Name.SQLIDQuote());
            result.AppendFormat(" {0,-10}", Index.Name.SQLIDQuote());
            result.AppendFormat(" {0,3}", ColumnCount);
            result.AppendFormat(" {0,-16}", Direction);
            result.AppendFormat(" {0}", Values.ToSeparatorList(", "));
            return result.ToString();
        }

        /// <summary>
        /// Returns the index column right after the ones already bound, but only if the argument
        /// names that column; otherwise it returns null. Columns are never skipped.
        /// </summary>
        public IColumnName GetNextIndexColumn(ISearchArgument sarg) {
            IColumnName result = null;
            if (_arglist.Count < Index.Columns.Count) {
                IColumnName col = Index.Columns[_arglist.Count];
                if (col.MatchName(sarg.Column.Name)) {
                    result = col;
                }
            }

            return result;
        }

        public void AddNextColumn(ISearchArgument sarg) {
            _arglist.Add(sarg);
        }

        public void SetOrderMatch(int matchcount) {
            OrderMatch = matchcount;
        }

        #region PRIVATE
        private bool GetIsUnique(){
            // Unique only when every index column is bound by a key argument.
            return (ColumnCount == Index.Columns.Count) && this.SearchArguments.All(e => e.Kind is KeyArgument );
        }
        
        /// <summary>
        /// Starts at 1.0. Each argument adds its factor divided by the number of index columns, and
        /// a bonus of 0.1 × (1 + OrderMatch) is added. For example, with 2 columns, one argument
        /// with factor 1 and OrderMatch 1, the result is 1 + 0.5 + 0.2 = 1.7.
        /// </summary>
        private double ComputeSelectivity() {
            // No rows are good.
            double selectivity = 1.0; 

            // Always scanning from the min to max is not good.
            double each = ( 1.0 / this.Index.Columns.Count );
            foreach( ISearchArgument sarg in _arglist ) {
                selectivity += sarg.Kind.SelectivityFactory * each;
            }

            // Favoring the order match is good.
            selectivity += (1 + this.OrderMatch) * ( 10.0 / 100 );
            return selectivity;
        }
        #endregion
    }
}
