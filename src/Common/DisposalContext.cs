using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
    /// <summary>
    /// Collects objects and disposes of them together, last added first, when the context is
    /// disposed; this lets callers hand objects over inside a lock and dispose of them after it.
    /// A context made with the default arguments is the thread's <see cref="Current"/> context
    /// until it is disposed (contexts nest); one made with <c>preservefirst</c> (or its other
    /// spelling <c>force</c>) leaves the current context as it is, and can be kept in a field and
    /// disposed on any thread.
    /// </summary>
    public class DisposalContext : IDisposable {
        #region Public members

        public DisposalContext(bool preservefirst = false, bool force = false) {
            _isambient = !(preservefirst || force);
            if (_isambient) {
                _outer = _current;
                _current = this;
            }
        }

        /// <summary>Whether the thread has a current context.</summary>
        public static bool HasCurrent => null != _current;

        /// <summary>The thread's innermost ambient context, or null.</summary>
        public static DisposalContext Current => _current;

        /// <summary>The objects waiting for disposal, in the order they were added.</summary>
        public IEnumerable<IDisposable> Items {
            get { lock (_items) return _items.ToList(); }
        }

        public int NumberOfObjects {
            get { lock (_items) return _items.Count; }
        }

        /// <summary>Adds an object; null is ignored. After disposal the object is disposed at once.</summary>
        public void AddDisposal(IDisposable item) {
            if (null == item) {
                return;
            }
            lock (_items) {
                if (!_isdisposed) {
                    _items.Add(item);
                    return;
                }
            }
            DisposeOne(item);
        }

        /// <summary>Adds every disposable member of the sequence. The sequence is read at once, so
        /// the caller may clear its collection afterwards.</summary>
        public void AddDisposal<T>(IEnumerable<T> items) {
            if (null == items) {
                return;
            }
            foreach (var item in items.ToList()) {
                AddDisposal(item as IDisposable);
            }
        }

        /// <summary>Disposes of the objects, last added first. An error of one object is reported
        /// and does not stop the others.</summary>
        public void Dispose() {
            List<IDisposable> items;
            lock (_items) {
                if (_isdisposed) {
                    return;
                }
                _isdisposed = true;
                items = new List<IDisposable>(_items);
                _items.Clear();
            }

            if (_isambient && ReferenceEquals(_current, this)) {
                _current = _outer;
            }

            for (var i = items.Count - 1; 0 <= i; i--) {
                DisposeOne(items[i]);
            }
        }

        #endregion

        #region Private members

        [ThreadStatic]
        private static DisposalContext _current;

        private readonly DisposalContext _outer;
        private readonly bool _isambient;
        private readonly List<IDisposable> _items = new List<IDisposable>();
        private bool _isdisposed;

        private static void DisposeOne(IDisposable item) {
            try {
                item.Dispose();
            }
            catch (Exception ex) {
                Log.CreateWarning()
                    .WithHeader("W4474-31: disposal of [{0}] failed:", item)
                    .WithExceptionData(ex)
                    .Submit();
            }
        }

        #endregion
    }
}
