/*
 * Describes one command found by CommandDictionary.Select: its prefix words joined with hyphens as
 * Name, its syntax type, its Rank, and the prefix words the input did not supply.
 */
using Common.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class CommandSelectionResult
    {
        public string Name { get { return _entry.Prefix.ToSeparatorList("-"); } }
        public string[] RemainingNames { get { return _remaining; } }
        public Type SyntaxType { get { return _entry.SyntaxType; } }
        public Rank Rank { get; set; }

        internal CommandSelectionResult(CommandEntry entry, Rank rank, IEnumerable<string> remaining)
        {
            _entry = entry ?? throw new ArgumentNullException();
            // The remaining names are copied into an array here, so the lazy sequence passed in is
            // evaluated only once.
            _remaining = remaining.ToArray();
            Rank = rank;
        }

        private readonly CommandEntry _entry;
        private readonly string[] _remaining;
    }
}
