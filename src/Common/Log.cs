using System;
using System.Diagnostics;
using Common.Logging;

namespace Common
{
    /// <summary>
    /// The entry point of logging. Create* starts a message of a severity, to be filled with the
    /// With* extensions and submitted; the one-line forms (Debug, Warning, ...) format a header
    /// and submit it at once. Messages go to <see cref="LogContext.Current"/>.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The printing format followers use when neither they nor the submit options name one.
        /// </summary>
        public static LogPrinterFormat DefaultFormat { get; set; }

        /// <summary>
        /// The minimum severity of every log context that sets none of its own.
        /// </summary>
        public static LogSeverity DefaultMinimumSeverity { get; set; }

        #region Message Templates

        public static ILogMessageTemplate Create(LogSeverity severity)
        {
            return new BasicLogMessage() { Severity = severity };
        }

        public static ILogMessageTemplate CreateDebug() => Create(LogSeverity.debug);

        public static ILogMessageTemplate CreateWarning() => Create(LogSeverity.warning);

        public static ILogMessageTemplate CreateError() => Create(LogSeverity.error);

        public static ILogMessageTemplate CreateStatus() => Create(LogSeverity.status);

        public static ILogMessageTemplate CreateRestraint() => Create(LogSeverity.restraint);

        public static ILogMessageTemplate CreateHighlight() => Create(LogSeverity.highlight);

        public static ILogMessageTemplate CreateInformation() => Create(LogSeverity.information);

        #endregion

        #region One-Line Messages

        public static void Trace(String format, params Object[] args) => Submit(LogSeverity.trace, format, args);

        public static void Debug(String format, params Object[] args) => Submit(LogSeverity.debug, format, args);

        public static void Network(String format, params Object[] args) => Submit(LogSeverity.network, format, args);

        public static void Forward(String format, params Object[] args) => Submit(LogSeverity.forward, format, args);

        public static void Restraint(String format, params Object[] args) => Submit(LogSeverity.restraint, format, args);

        public static void Pimp(String format, params Object[] args) => Submit(LogSeverity.pimp, format, args);

        public static void Highlight(String format, params Object[] args) => Submit(LogSeverity.highlight, format, args);

        public static void Information(String format, params Object[] args) => Submit(LogSeverity.information, format, args);

        public static void Success(String format, params Object[] args) => Submit(LogSeverity.success, format, args);

        public static void Warning(String format, params Object[] args) => Submit(LogSeverity.warning, format, args);

        private static void Submit(LogSeverity severity, String format, Object[] args)
        {
            Create(severity).WithHeader(format, args).Submit();
        }

        #endregion

        /// <summary>
        /// The stack of the caller, without this method's own frame.
        /// </summary>
        public static String GetStackTrace()
        {
            return new StackTrace(1, true).ToString();
        }
    }
}
