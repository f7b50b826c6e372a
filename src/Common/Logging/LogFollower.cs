
/*
 * Base for log followers that carry a format and a minimum severity; IsIncluded passes messages at
 * or above MinimumSeverity, and subclasses implement Submit.
 */
namespace Common.Logging
{
    public abstract class LogFollower : ILogFollowerFormat, ILogFollowerFilter, ILogFollower
    {
        public abstract void Submit(ILogMessage log, LogMessageSubmitOptions options);

        public LogSeverity MinimumSeverity { get; set; }

        public LogPrinterFormat Format { get; set; }

        protected virtual bool IsIncluded(ILogMessage log, LogMessageSubmitOptions options)
        {
            return log.Severity >= this.MinimumSeverity;
        }
    }
}
