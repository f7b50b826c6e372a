using System;
using Common.Logging;

namespace Common
{
    /// <summary>
    /// A log message under construction. The With* extensions of <see cref="LogMessageExtensions"/>
    /// fill it; Commit checks and seals it, Submit commits it and hands it to the current log
    /// context.
    /// </summary>
    public interface ILogMessageTemplate
    {
        LogSeverity Severity { get; set; }

        String Header { get; set; }

        String EventCode { get; set; }

        void AddData(Object argument);

        void AddContext(Object obj);

        ILogMessage Commit();

        void Submit();
    }
}
