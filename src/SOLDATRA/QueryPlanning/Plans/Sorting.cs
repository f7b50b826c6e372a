using SOLDATRA.Language.DQL;

namespace SOLDATRA.QueryPlanning.Plans {
    /// <summary>
    /// Sorts the rows of the previous step by the ordering values.
    /// </summary>
    internal class Sorting : Plan {
        private readonly Plan _previous;

        public override Plan PreviousStep => _previous;

        public OrderingExpression Ordering { get; }

        public Sorting(Plan previous, OrderingExpression ordering) {
            _previous = previous;
            Ordering = ordering;
        }

        public override string ToDebugString() => "Sorting <- " + _previous?.ToDebugString();
    }
}
