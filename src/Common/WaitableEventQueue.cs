using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
    /// <summary>
    /// A simple queue for <see cref="WaitableEvent"/>s - completes them en-mass.
    /// </summary>
    public class WaitableEventQueue<E> where E : WaitableEvent {
        /// <summary>
        /// There is no locking, and Queue&lt;E&gt; is not thread-safe, so callers must serialize
        /// access.
        /// </summary>
        private readonly Queue<E> _queue;

        public bool IsEmpty => !_queue.Any();
        public int Count => _queue.Count;

        /// <summary>
        /// Construct a new queue.
        /// </summary>
        public WaitableEventQueue() {
            _queue = new Queue<E>();
        }

        /// <summary>
        /// Construct a new queue.
        /// </summary>
        /// <param name="collection">The members of the queue to include (only references are copied into this queue).</param>
        protected WaitableEventQueue(IEnumerable<E> collection) {
            _queue = new Queue<E>(collection);
        }

        /// <summary>
        /// Attempts to add a <see cref="WaitableEvent"/> to the <see cref="Queue"/>.
        /// </summary>
        /// <param name="e">The <see cref="WaitableEvent"/> to enqueue.</param>
        /// <returns>True if <paramref name="e"/> is enqueued, false otherwise.</returns>
        public bool Enqueue(E e) {
            // Null is rejected; otherwise the result is always true.
            if (null == e) throw new ArgumentNullException("e");

            _queue.Enqueue(e);
            return true;
        }

        /// <summary>
        /// Removes the head of the <see cref="WaitableEvent"/> from the <see cref="Queue"/>.
        /// </summary>
        /// <returns>The <see cref="WaitableEvent"/> removed from the queue.</returns>
        public E Dequeue() {
            // Throws InvalidOperationException when the queue is empty.
            return _queue.Dequeue();
        }

        /// <summary>
        /// Invokes <paramref name="handler"/> on all the <see cref="WaitableEvent"/>s currently queued, and removes them from this queue.
        /// </summary>
        /// <param name="handler">The delegate to invoke, and remove from the queue, each queued item.</param>
        public void Requeue(Action<E> handler) {
            // Items the handler enqueues back into this queue are processed within the same loop,
            // so a handler must not re-enqueue unconditionally.
            while (_queue.Any()) {
                handler(_queue.Dequeue());
            }
        }

        /// <summary>
        /// Completes all <see cref="WaitableEvent"/>s, and empties the <see cref="Queue"/>.
        /// </summary>
        /// <param name="error">If present, attaches the <see cref="Exception"/> error.</param>
        /// <param name="post">A delegate where the setup of the <see cref="Queue"/> item may be completed.</param>
        public void Complete(Exception error = null, Action<E> post = null) {
            while (_queue.Any()) {
                // Each item is dequeued before any work on it, so a throw from post or Complete
                // affects only that item. An item whose post throws is not completed. All items
                // share the same error instance.
                var item = _queue.Dequeue();

                try {
                    (post)?.Invoke(item);
                    item.Complete(error);
                }
                catch (Exception e) {
                    Log.CreateWarning().WithHeader($"W2874-03: waitable event queue completion error [{e.GetType().Name}] ignored:").WithExceptionData(e).WithStackTrace().Submit();
                }
            }
        }

        /// <summary>
        /// Clears the current queue, and return a new queue with all the <see cref="WaitableEvent"/>s previously queued.
        /// </summary>
        /// <returns></returns>
        public WaitableEventQueue<E> Detach() {
            // Only references are copied before clearing; the events themselves are neither
            // completed nor altered.
            var newqueue = new WaitableEventQueue<E>(_queue);
            _queue.Clear();
            return newqueue;
        }
    }
}
