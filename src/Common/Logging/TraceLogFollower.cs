/*
 * Writes each log message at or above MinimumSeverity to System.Diagnostics.Trace in one
 * WriteLine. The follower's Format wins when set, then the options' Format, then
 * Log.DefaultFormat. Only the extended format prints a separator line and each body content after
 * the header. Unless the timestamp flag is enabled, lines start with the seconds since
 * UniqueTimeSource.StartTime and the caller's thread id.
 */
using System;
using System.Text;
using System.Threading;

namespace Common.Logging
{
	public class TraceLogFollower : ILogFollower
	{
		public TraceLogFollower()
		{
		}

		protected Boolean DisableTimestamp => ClassTrace.IsTraceEnabled(typeof(TraceLogFollowerDisableTimestampTraceFlag));

		public LogPrinterFormat Format
		{
			get;
			set;
		}

		public LogSeverity MinimumSeverity
		{
			get;
			set;
		}

		public void Submit(ILogMessage log, LogMessageSubmitOptions options)
		{
			if (log.Severity >= this.MinimumSeverity)
			{
				var isextendedformat = options.GetEffective(this.Format) == LogPrinterFormat.extended;
				var hasbody = log.Body != null && log.Body.Length > 0;
				if (isextendedformat)
				{
					var builder = new StringBuilder();
					if (!this.DisableTimestamp)
					{
						// An event 2.5 s after start on thread 10 gives 'T+      2.500s:0000000A:
						// '.
						builder.AppendFormat("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
						builder.AppendFormat(":{0:X8}: ", Thread.CurrentThread.ManagedThreadId);
					}
					if (hasbody)
					{
						builder.AppendLine(new String('_', 80));
						builder.AppendLine(log.Header);
						foreach (var content in log.Body)
						{
							// A byte-array content prints as its type name.
							builder.Append(content.Content.ToString());
							builder.AppendLine();
						}
					}
					else
					{
						builder.Append(log.Header);
					}
					System.Diagnostics.Trace.WriteLine(builder.ToString());
				}
				else
				{
					var message = String.Empty;
					if (!this.DisableTimestamp)
					{
						message += String.Format("T+{0,12:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds);
						message += String.Format(":{0:X8}", Thread.CurrentThread.ManagedThreadId);
						message += ": ";
					}
					message += log.Header;
					System.Diagnostics.Trace.WriteLine(message);
				}
			}
		}
	}

	public class TraceLogFollowerDisableTimestampTraceFlag
	{
	}
}
