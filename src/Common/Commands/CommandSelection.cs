/*
 * Wraps selection results, copied into a list once at construction. One result makes the selection
 * conclusive, and none means no match.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Commands {
    public class CommandSelection {
        private readonly List<CommandSelectionResult> _results;

        public IReadOnlyCollection<CommandSelectionResult> Results => _results;

        public bool IsConclusive => _results.Count == 1;

        public bool NoMatch => _results.Count == 0;

        internal CommandSelection(IEnumerable<CommandSelectionResult> results) {
            _results = results.ToList();
        }

        /// <summary>
        /// For example, two results print as "CommandSelection(2)".
        /// </summary>
        public override string ToString() => GetType().Name + "(" + Results.Count + ")";
    }
}
