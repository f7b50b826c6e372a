/*
 * Shared base for repository IO classes. It supplies the repository manager singleton, trace
 * switches, and logging helpers that prefix each message with the class name. Check turns a failed
 * condition into an ApplicationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;
using DORLERIA.Repositories;
using Common;

namespace DORLERIA.Streams.Abstract
{
    public abstract class RepositoryIoBase
    {
        #region construction

        public RepositoryIoBase()
        {
        }

        protected virtual bool Verbose => false;

        /// <summary>
        /// IO tracing follows the repository IO trace flag each time it is read. Remote IO display
        /// stays on unless a subclass overrides it.
        /// </summary>
        protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryIOTraceFlag));

        protected virtual bool ShowRemoteIO => true;

        protected IRepositoryManager Manager => RepositoryManager.Instance;


        #endregion

        #region trace

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Miscellaneous trace function which is only compiled in when the DEBUG symbol is defined
        /// </summary>
        /// <param name="condition">enable flag</param>
        /// <param name="message">trace message</param>
        /// <param name="data">payload</param>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Unlike Trace, this method and Warning exist in every build and log at highlight and
        /// warning severity.
        /// </summary>
        protected void TraceRA(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.highlight).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// A null message falls back to a generic error-code text.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "M4257-01: repository stream check error.");
        }

        #endregion
    }
}
