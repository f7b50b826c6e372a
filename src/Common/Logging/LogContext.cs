using System;
using System.Collections.Generic;
using System.Threading;

namespace Common.Logging
{
    /// <summary>
    /// Where submitted messages go: the followers of the current context, and of its parents up to
    /// <see cref="Default"/> unless the context is exclusive. A message below the context's
    /// minimum severity reaches none of its followers.
    /// </summary>
    /// <remarks>
    /// A nested context becomes <see cref="Current"/> for the thread (and the tasks it starts)
    /// that creates it, until it is disposed.
    /// </remarks>
    public class LogContext : IDisposable
    {
        private static readonly LogContext _default = new LogContext();
        private static readonly AsyncLocal<LogContext> _current = new AsyncLocal<LogContext>();

        private readonly Object _syncroot = new Object();
        private readonly LogContext _parent;
        private readonly Boolean _exclusive;
        private readonly Object _context;
        private List<ILogFollower> _followers = new List<ILogFollower>();
        private LogSeverity? _minimumseverity;
        private String _application;
        private String _machinename;
        private Boolean _disposed;

        /// <summary>
        /// The process-wide root context.
        /// </summary>
        public static LogContext Default => _default;

        /// <summary>
        /// The innermost context not yet disposed on this flow of execution, else Default.
        /// </summary>
        public static LogContext Current => _current.Value ?? _default;

        private LogContext()
        {
        }

        /// <summary>
        /// Opens a nested context below the current one and makes it current.
        /// </summary>
        /// <param name="exclusive">When true, messages submitted here do not go on to the parent
        /// contexts.</param>
        /// <param name="context">An object added to the Context of every message submitted here,
        /// when not null.</param>
        public LogContext(Boolean exclusive, Object context)
        {
            this._parent = Current;
            this._exclusive = exclusive;
            this._context = context;
            _current.Value = this;
        }

        /// <summary>
        /// Messages below this severity are dropped. Unless set, the parent's value holds, and for
        /// the root <see cref="Log.DefaultMinimumSeverity"/>.
        /// </summary>
        public LogSeverity MinimumSeverity
        {
            get => this._minimumseverity ?? this._parent?.MinimumSeverity ?? Log.DefaultMinimumSeverity;
            set => this._minimumseverity = value;
        }

        /// <summary>
        /// The application name new messages carry; unless set, the parent's.
        /// </summary>
        public String Application
        {
            get => this._application ?? this._parent?.Application;
            set => this._application = value;
        }

        /// <summary>
        /// The machine name new messages carry; unless set, the parent's (null at the root, where
        /// messages take the environment's machine name).
        /// </summary>
        public String MachineName
        {
            get => this._machinename ?? this._parent?.MachineName;
            set => this._machinename = value;
        }

        public void AddFollower(ILogFollower follower)
        {
            if (follower == null)
            {
                throw new ArgumentNullException(nameof(follower));
            }
            lock (this._syncroot)
            {
                // Copy on write: Submit walks the list it read without holding the lock.
                this._followers = new List<ILogFollower>(this._followers) { follower };
            }
        }

        public void Submit(ILogMessage message, LogMessageSubmitOptions options = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            options = options ?? new LogMessageSubmitOptions();
            if (this._context != null && message is ILogMessageTemplate template)
            {
                template.AddContext(this._context);
            }
            if (options.NoFilter || message.Severity >= this.MinimumSeverity)
            {
                foreach (var follower in this._followers)
                {
                    try
                    {
                        // Each follower gets its own options block, so one cannot change what
                        // the next one sees.
                        follower.Submit(message, options.Clone());
                    }
                    catch (Exception)
                    {
                        // A failing follower must not fail the code that logged, nor keep the
                        // message from the other followers.
                    }
                }
            }
            if (!this._exclusive && this._parent != null)
            {
                this._parent.Submit(message, options);
            }
        }

        /// <summary>
        /// Closes a nested context: its parent becomes current again.
        /// </summary>
        public void Dispose()
        {
            if (!this._disposed && this != _default)
            {
                this._disposed = true;
                if (_current.Value == this)
                {
                    _current.Value = this._parent == _default ? null : this._parent;
                }
            }
        }
    }
}
