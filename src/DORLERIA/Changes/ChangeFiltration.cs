/*
 * Copies a ChangeSet tree without recursion, using an explicit stack of child enumerators.
 * Handlers can rewrite or drop each change before and after its children are visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA.Extensions;

namespace DORLERIA.Changes
{
	public class ChangeFiltration
	{
		class StackEntry
		{
			public readonly IEnumerator<Change> It;
			public IChangeContainer? Result;
            public string? Name => It.Current == null ? null : It.Current.Name;
			public StackEntry (IEnumerable<Change> input, IChangeContainer result) {
				It = input.GetEnumerator ();
				Result = result;
			}
		}
		class ChangeStack : Stack<StackEntry>
		{
			/// <summary>
			/// Deferred query that lists the current change name of each level from the root; it is
			/// evaluated whenever a handler reads it, not when it is assigned.
			/// </summary>
			public IEnumerable<string?> Path => (from range in this.Reverse() select range.Name);
		}

		public event ChangeSetFilterHandler? OnFilterBefore;
		public event ChangeSetFilterHandler? OnFilterAfter;

		public ChangeSet Copy (ChangeSet input) {
			var output = input.CloneHeader();
			var stack = new ChangeStack ();
			stack.Push (new StackEntry (input.Elements, output));
			var args = new ChangeSetFilterArgs {
				ChangeSet = input
			};
			do {
				var entry = stack.Peek ();
				if (entry.It.MoveNext ()) {
					var change = entry.It.Current;
					args.Change = change;
					args.Path = stack.Path;
					args.DisableRecurse = false;
					// If a handler nulls Change or sets DisableRecurse, nothing is pushed, and
					// because a change is attached only when its entry pops, that change is left
					// out of the output.
					if (TriggerFilterBefore (args)) {
						if (!args.DisableRecurse)
							stack.Push (new StackEntry (change.Elements, args.Change!.Clone ()));
					}
				}
				else {
					// The root entry's result is the output set itself, so it is never attached
					// anywhere.
					var finished = stack.Pop ();
					if (stack.Any ()) {
						args.Path = stack.Path;
						args.Change = (Change)finished.Result!;
						args.DisableRecurse = false;
						if (TriggerFilterAfter (args))
							stack.Peek ().Result!.AddElement (args.Change);
					}
				}
			}
			while (stack.Any ());
			return output;
		}

		protected virtual bool TriggerFilterBefore (ChangeSetFilterArgs e) {
			OnFilterBefore?.Invoke (this,e);
			return e.Change != null;
		}

		protected virtual bool TriggerFilterAfter (ChangeSetFilterArgs e) {
			OnFilterAfter?.Invoke (this,e);
			return e.Change != null;
		}
	}
}
