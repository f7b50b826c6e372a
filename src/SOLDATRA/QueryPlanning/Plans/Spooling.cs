using SOLDATRA.Language;

namespace SOLDATRA.QueryPlanning.Plans {
    /// <summary>
    /// Collects the rows of the previous step in a spooler before they are used, so a statement
    /// does not see its own changes; Values null spools the statement's own values.
    /// </summary>
    internal class Spooling : Plan {
        private readonly Plan _previous;

        public override Plan PreviousStep => _previous;

        public ValueList Values { get; }

        public Spooling(Plan previous, ValueList values = null) {
            _previous = previous;
            Values = values;
        }

        public override string ToDebugString() => "Spooling <- " + _previous?.ToDebugString();
    }
}
