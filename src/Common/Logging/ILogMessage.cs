using System;

namespace Common.Logging
{
    /// <summary>
    /// A committed log message as followers receive it.
    /// </summary>
    public interface ILogMessage : ILogMessageIdentification
    {
        String Application { get; }

        String EventCode { get; }

        DateTime EventTime { get; }

        LogSeverity Severity { get; }

        String Header { get; }

        String Source { get; }

        String MachineName { get; }

        String ProcessIdentifier { get; }

        String ThreadIdentifier { get; }

        ILogMessageContent[] Body { get; }

        Object[] Context { get; }
    }
}
