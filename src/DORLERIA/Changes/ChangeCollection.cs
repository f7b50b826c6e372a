/*
 * Holds the ordered child changes of a node. It has a one-way freeze that cascades into every
 * child and blocks Add, Replace and Remove once set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Changes
{
	/// <summary>
	/// Internal collection providing sub-elements of command execution.
	/// </summary>
	class ChangeCollection : IEnumerable<Change>
	{
		static readonly Change[] _emptyset = new Change[0];
		/// <summary>
		/// Stays null until the first Add; Count and enumeration treat null as empty.
		/// </summary>
		List<Change> _changes;

        public int Count => _changes == null ? 0 : _changes.Count;

        public bool IsFrozen { get; private set; }

        public void CheckCanModify () {
			if(this.IsFrozen)
                throw new InvalidOperationException ("E2882-03: change collection is frozen.");
		}

		public void Add (Change c) {
			CheckCanModify ();
			if (_changes == null)
				_changes = new List<Change> ();
			_changes.Add (c);
		}
		public void Replace (Change newchild) {
			CheckCanModify ();
			// Removes every child with the same name before appending, so the replacement lands at
			// the end.
			if (null != _changes)
				_changes.RemoveAll(e => e.Name==newchild.Name);
			Add (newchild);
		}

		public bool Remove (Change toremove) {
			var ok = false;
			CheckCanModify ();
			if (_changes != null)
				ok = _changes.Remove (toremove);
			return ok;
        }

        public void Freeze () {
			// Freezing twice is a no-op; children are frozen only on the first call.
			if (!IsFrozen) {
				IsFrozen = true;
				if (_changes != null) {
					foreach (var e in _changes)
						e.Freeze ();
				}
			}
		}

		public IEnumerator<Change> GetEnumerator () {
			var it = _changes != null?
				_changes.GetEnumerator ():
				_emptyset.OfType<Change> ().GetEnumerator ();
			return it;
		}

		IEnumerator IEnumerable.GetEnumerator () {
			var it = _changes != null?
				(IEnumerator)_changes.GetEnumerator ():
				_emptyset.OfType<Change> ().GetEnumerator ();
			return it;
		}
	}
}
