/*
 * Holds one registered command: its name parts, the ids that the owning CommandDictionary returns
 * for them, and the syntax type. Its priority is 0 when no CommandSelectionPriorityAttribute is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Commands {
    public class CommandEntry {
        internal int[] IdList { get; private set; }

        public string[] Prefix { get; private set; }

        public Type SyntaxType { get; private set; }

        public int Priority { get; private set; }

        internal CommandEntry(CommandDictionary parent, string[] nameparts, Type type, CommandSelectionPriorityAttribute aprio) {
            IdList = parent.AddNames(nameparts).ToArray();
            Prefix = nameparts;
            SyntaxType = type;
            Priority = aprio == null ? 0 : aprio.Priority;
        }
    }

    internal class CommandEntryCollection : List<CommandEntry> {
    }
}
