using System;
using System.Collections.Generic;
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

        String Source { get; set; }

        DateTime EventTime { get; set; }

        ILogMessageContent[] Body { get; }

        Object[] Context { get; }

        void AddData(Object argument);

        void AddContents(IEnumerable<ILogMessageContent> contents);

        void AddContext(Object obj);

        ILogMessage Commit();

        void Submit();
    }
}
