/*
 * A set that keeps items unique while remembering insertion order. _set answers membership and
 * rejects duplicates, while _list holds items in the order they were first added and drives
 * enumeration. Add, Remove and Clear update both collections.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Common.Collections {
    public class OrderedSet<T> : IEnumerable<T> {
        private readonly List<T> _list;
        private readonly HashSet<T> _set;

        public int Count => _list.Count;

        public OrderedSet(IEqualityComparer<T> comparer) {
            _list = new List<T>();
            _set = new HashSet<T>(comparer);
        }

        public OrderedSet() {
            _list = new List<T>();
            _set = new HashSet<T>();
        }

        /// <summary>
        /// Uses the default equality comparer; a null sequence leaves the set empty.
        /// </summary>
        public OrderedSet(IEnumerable<T> arguments) : this() {
            AddRange(arguments);
        }

        /// <summary>
        /// A duplicate returns false and leaves the list unchanged.
        /// </summary>
        public bool Add(T item) {
            var added = false;
            if (_set.Add(item)) {
                _list.Add(item);
                added = true;
            }

            return added;
        }

        public void AddRange(IEnumerable<T> items) {
            if (items == null)
                return;
            foreach (var item in items)
                Add(item);
        }

        public void Clear() {
            _list.Clear();
            _set.Clear();
        }

        public bool Contains(T item) => _set.Contains(item);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>) _list).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable) _list).GetEnumerator();

        public bool Remove(T item) {
            var removed = false;
            if (_set.Remove(item)) {
                var comparer = _set.Comparer;
                // Searches the list with the set's comparer, so the removed list entry is the one
                // the set considered equal.
                _list.RemoveAt(_list.FindIndex(entry => comparer.Equals(entry, item)));
                removed = true;
            }

            return removed;
        }

        /// <summary>
        /// Returns default(T) and removes nothing when the set is empty or its first item is null.
        /// </summary>
        public T RemoveFirst() {
            var first = _list.FirstOrDefault();
            if (_list.Count > 0 && (object) first != null) {
                _list.RemoveAt(0);
                _set.Remove(first);
                return first;
            }

            return default(T);
        }
    }
}
