/*
 * Keeps waiting lock handles in arrival order, while a hash set rejects duplicates and gives fast
 * membership checks; each mutating method updates both together. The queue takes no locks;
 * LockEntry guards it with its own sync object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Collections.Locking
{
    /// <summary>
    /// An object that manages queuing of lock acquisition requests.
    /// </summary>
    internal class LockWaiterQueue : IEnumerable<LockHandle>
    {
        private readonly List<LockHandle> _queue;
        private readonly HashSet<LockHandle> _set;

        public int Count => _queue.Count;

        public LockWaiterQueue()
        {
            _queue = new List<LockHandle>();
            _set = new HashSet<LockHandle>();
        }

        IEnumerator<LockHandle> IEnumerable<LockHandle>.GetEnumerator() => _queue.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _queue.GetEnumerator();

        public void Add(LockHandle handle)
        {
            // A handle already queued is ignored and keeps its first position.
            if (_set.Add(handle))
            {
                _queue.Add(handle);
            }
        }

        /// <summary>
        /// Enumerable.First throws InvalidOperationException when the queue is empty.
        /// </summary>
        public LockHandle PeekHead() => _queue.First();

        public void RemoveHead()
        {
            if (0 < _queue.Count)
            {
                var head = _queue[0];
                _queue.RemoveAt(0); // remove from queue
                _set.Remove(head); // remove from set
            }
            else
            {
                // wouldn't know what the heck is going on
                throw new InvalidOperationException("E4613-07: invalid lock handle.");
            }
        }

        /// <summary>
        /// Removes the handle from any position, or returns false and changes nothing when it is
        /// not queued.
        /// </summary>
        public bool Remove(LockHandle handle)
        {
            bool remove = false;
            if (_set.Remove(handle))
            {
                _queue.Remove(handle);
                remove = true;
            }

            return remove;
        }
    }
}
