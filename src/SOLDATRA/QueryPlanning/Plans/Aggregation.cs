using SOLDATRA.Language.DQL;

namespace SOLDATRA.QueryPlanning.Plans {
    /// <summary>
    /// Groups the rows of the previous step by the grouping values.
    /// </summary>
    internal class Aggregation : Plan {
        private readonly Plan _previous;

        public override Plan PreviousStep => _previous;

        public GroupingExpression Grouping { get; }

        public Aggregation(Plan previous, GroupingExpression grouping) {
            _previous = previous;
            Grouping = grouping;
        }

        public override string ToDebugString() => "Aggregation <- " + _previous?.ToDebugString();
    }
}
