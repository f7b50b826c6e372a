using System;
using System.Threading;
using Common.Exceptions;

namespace Common {
    /// <summary>
    /// A base class for a <see cref="WaitHandle"/> compatible waitable events, and further derived to inherit callback semantics.
    /// </summary>
    /// windows:
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms686915(v=vs.85).aspx
    public abstract class WaitableEvent {
        /// <summary>
        /// The <see cref="WaitHandle"/> that should reset when the event is completed, to notify any waiting threads.
        /// </summary>
        private readonly Lazy<ManualResetEvent> _waithandle;

        /// <summary>
        /// Indicates whether this <see cref="WaitableEvent"/> is completed.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// The handle is created on demand. Complete sets only a handle that already exists, so a
        /// handle first created after completion is set here; otherwise a caller waiting on it
        /// would never be released.
        /// </summary>
        protected WaitHandle Signal {
            get {
                lock (_syncroot) {
                    var pevent = _waithandle.Value;
                    
                    if (_completed) pevent.Set();
                    return pevent;
                }
            }
        }

        /// <summary>
        /// The status <see cref="Exception"/> that describes the failure of the event, or null if the operation was successful.
        /// </summary>
        public Exception Error { get; private set; }
        
        /// <summary>
        /// Return whether the operation associated with this event, has completed, whether with success or error.
        /// </summary>
        public bool IsCompleted => _completed;


        /// <summary>
        /// An event that is raised when this event is completed - whether in success or error. Callers running in the event's thread must be able to finish quickly, or they could delay the event's completion..
        /// </summary>
        public event EventHandler OnComplete;

        /// <summary>
        /// Private sync-root object.
        /// </summary>
        private readonly object _syncroot = new object();

        public WaitableEvent() {
            // Creating the handle lazily means no kernel event exists unless a thread actually has
            // to block.
            _waithandle = new Lazy<ManualResetEvent>(() => new ManualResetEvent(false));
        }

        /// <summary>
        /// Wait until the current <see cref="WaitableEvent"/> is completed.
        /// </summary>
        /// <remarks>Please note that this implementation only waits until the <see cref="WaitableEvent"/> has completed - either in success or error. It does <em>not</em> guarantee success - the caller is required to make any further checks about the success or otherwise of the <see cref="WaitableEvent"/>.</remarks>
        /// <exception cref="NonWaitableContextException">May not block under current wait-context.</exception>
        public virtual WaitableEvent Wait() {
            WaitHandle waithandle = null;

            // Checked before completion is looked at, so a non-waiting context throws even for an
            // event that has already completed.
            if (!WaitableContext.CanWait(this)) {
                throw new NonWaitableContextException($"E2467-19: can not wait in [{WaitableContext.Context}].");
            }

            try {
                // Checking _completed and creating the handle under the same lock as Complete
                // means either completion is seen here and no wait happens, or the handle exists
                // before Complete runs and gets set.
                lock (_syncroot) {
                    if (!_completed) {
                        waithandle = _waithandle.Value;
                    }
                }

                if (null != waithandle) {
                    // The context hooks run only when the thread really blocks; an already
                    // completed event bypasses both BeginWait and EndWait.
                    WaitableContext.BeginWait(waithandle, this);
                    waithandle.WaitOne();
                }
            }
            finally {
                if (null != waithandle) {
                    WaitableContext.EndWait(waithandle);
                }
            }

            return this;
        }

        /// <summary>
        /// Informs this <see cref="WaitableEvent"/> that it has completed, either in success or failure.
        /// </summary>
        /// <param name="error">The completing <see cref="Exception"/>, if any, which is preserved and set in <see cref="Error"/>.</param>
        public virtual void Complete(Exception error = null) {
            // fire is decided inside the lock and OnComplete is raised outside it, so handlers run
            // at most once and without holding _syncroot.
            var fire = false;
            lock (_syncroot) {
                // Only the first call takes effect; the error passed to later calls is ignored.
                if (!_completed) {
                    Error = error;
                    _completed = true;
                    fire = true;

                    if (_waithandle.IsValueCreated) {
                        try {
                            _waithandle.Value.Set();
                        }
                        catch (ObjectDisposedException) {
                            // -- race from waiting to disposal... BAD GUEST
                        }
                        catch (ThreadAbortException) {
                            // -- wonderful race between thread-abort and signalling, happens sometimes on AppDomain unload
                        }
                        catch (Exception e) {
                            Log.CreateWarning().WithHeader($"E2124-18: failed to set event [{e.GetType().Name}]:").WithExceptionData(e).Submit();
                            // The failure is logged and then rethrown with its stack trace kept;
                            // the event stays marked completed.
                            throw e.PreserveStackTrace();
                        }
                    }
                    else {
                        // -- nobody was sleeping, they will not sleep, as the flag is set.
                    }
                }
                else {
                    // -- called again...
                }
            }

            if (fire) {
                // Handlers run synchronously on the completing thread, with this event as sender
                // and null event args.
                OnComplete?.Invoke(this, null);
            }
        }

        /// <summary>
        /// A link-support mechanism that allows to wait, and throw an error if one occured, without caring about where the error came from.
        /// </summary>
        /// <remarks>Will throw <see cref="Error"/> if it is set, wrapped in an <see cref="ApplicationException"/> carrying <paramref name="message"/> when one is given.</remarks>
        /// <param name="message">An optional message to include in the exception thrown.</param>
        public virtual void ValidateSuccess(string message = null) {
            lock (_syncroot) {
                // With no error this returns normally, including when the event has not completed
                // yet.
                if (null != Error) {
                    if (null != message) {
                        // A message wraps Error as the inner exception; without one, Error itself
                        // is thrown after PruneToSignificant.
                        throw new System.ApplicationException(message, Error);
                    }
                    else {
                        throw Error.PruneToSignificant().PreserveStackTrace();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Provides a link-support mechanism for waiting on events, and throwing if an exception occured.
    /// </summary>
    public static class WaitableEventExtensions {
        /// <summary>
        /// Wait the operation associated with this event, and do not return until the operation completes with success or error.
        /// Throws if the operation completes with an error.
        /// </summary>
        /// <param name="e">The <see cref="WaitableEvent"/> to wait on.</param>
        public static E WaitAndValidate<E>(this E e) where E : WaitableEvent {
            // Blocks until completion, throws on error, and returns the same typed instance so
            // calls can be chained.
            e.Wait().ValidateSuccess();
            return e;
        }
    }
}
