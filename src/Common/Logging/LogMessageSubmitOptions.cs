using System;

namespace Common.Logging
{
	/// <summary>
	/// A block of options that can be set when submitting a message.
	/// </summary>
	public class LogMessageSubmitOptions
	{
		/// <summary>
		/// Gets or sets the message output format. When not explicitly set to anything but <see cref="LogPrinterFormat.unspecified"/>,
		/// <see cref="Log.DefaultFormat"/> is being used. If that is not explicitly set either, <see cref="LogPrinterFormat.minimal"/> is used.
		/// </summary>
		public LogPrinterFormat Format;

		/// <summary>
		/// Gets or sets whether bypassing the filtering mechanism of a follower done. If set to true, this
		/// message will be printed under any condition.
		/// </summary>
		public Boolean NoFilter;

		/// <summary>
		/// An explicit argument wins, then this options block, then Log.DefaultFormat; unlike the
		/// extension below, there is no final fallback to minimal.
		/// </summary>
		internal LogPrinterFormat GetEffective(LogPrinterFormat format)
		{
			return (format == LogPrinterFormat.unspecified ? (this.Format == LogPrinterFormat.unspecified ? Log.DefaultFormat : this.Format) : format);
		}

		internal LogMessageSubmitOptions Clone()
		{
			return (LogMessageSubmitOptions)this.MemberwiseClone();
		}
	}

	public static class LogPrinterFormatExtension
	{
		public static LogPrinterFormat GetEffective(this LogPrinterFormat format)
		{
			// Example: unspecified with DefaultFormat also unspecified gives minimal.
			return (format == LogPrinterFormat.unspecified ? Log.DefaultFormat == LogPrinterFormat.unspecified ? LogPrinterFormat.minimal : Log.DefaultFormat : format);
		}
	}
}
