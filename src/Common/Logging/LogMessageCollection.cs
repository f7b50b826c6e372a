/*
 * Guards a newest-first list of log messages with one lock, drops a message already inserted, and
 * copies out at most a given number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Logging
{
	public class LogMessageCollection
	{
		private readonly List<ILogMessage> _messages;
		private readonly HashSet<ILogMessage> _already;
		private readonly Object _syncroot = new Object();

		public LogMessageCollection()
		{
			this._messages = new List<ILogMessage>();
			this._already = new HashSet<ILogMessage>();
		}

		public void Insert(ILogMessage log)
		{
			lock (this._syncroot)
			{
				// Add fails for an equal message already held, by the message's equality, so it is
				// not inserted twice.
				if (this._already.Add(log))
				{
					this._messages.Insert(0, log);
				}
			}
		}

		public IEnumerable<ILogMessage> Copy(Int64 start, Int32 maximum)
		{
			lock (this._syncroot)
			{
				return this.Read(start, maximum).ToList();
			}
		}

		private IEnumerable<ILogMessage> Read(Int64 start, Int32 maximum)
		{
			var count = this._messages.Count;
			count = Math.Min(maximum, count);
			return this._messages.Take(count);
		}
	}
}
