/*
 * Drains the native library's debug spooler and logs each line it reads, through one shared
 * instance. A one-second timer queues fetch events, and setting IsEnabled queues an enable event
 * instead of touching the timer. Both are handled as registered handlers of queued events. The
 * first fetch turns on the library trace option and moves the state from Initial to Ready.
 */
using Common;
using Common.Stateful;
using SOLDATRA.Op;
using System;
using System.IO;
using System.Timers;

namespace SOLDATRA.Interop
{
	public class LibraryLogReader : StatefulObject
	{
		#region static
		private class Ready : StatefulObject.StateBase
		{
			public Ready() { }
		}
		private class EnableEvent : StatefulObject.EventBase
		{
			public bool Enabled;
			public EnableEvent(bool enabled) { Enabled = enabled; }
		}
		private class FetchEvent : StatefulObject.EventBase
		{
			public FetchEvent() { }
		}

		private static readonly Lazy<LibraryLogReader> _instance = new Lazy<LibraryLogReader>(() => new LibraryLogReader());
		private static LibraryLogReader Instance => _instance.Value;

		/// <summary>
		/// The getter reads the timer directly, so right after a set it may still show the old
		/// value until the queued event is handled.
		/// </summary>
		public static bool IsEnabled { get => Instance.Timer.Enabled; set => Instance.QueueEvent(new EnableEvent(value)); }
		#endregion

		private Timer Timer { get; }

		public LibraryLogReader()
		{
			Timer = new Timer(1000);
			Timer.Elapsed += (sender, args) => QueueEvent(new FetchEvent());
			Timer.AutoReset = true;
			AddHandler<EnableEvent>(ProcessEnable);
			AddHandler<FetchEvent>(ProcessFetch);
		}

		void ProcessEnable(EnableEvent e)
		{
			if (Timer.Enabled != e.Enabled)
			{
				Timer.Enabled = e.Enabled;
				if (e.Enabled) QueueEvent(new FetchEvent()); // force immediate catchup
			}
		}

		void ProcessFetch(FetchEvent e)
		{
			// Initialization waits for the first fetch, so the trace option is set before any
			// spooler read.
			if (State is Initial)
			{
				Initialize();
				SetState(new Ready());
			}
			ReadLog();
		}

		#region API
		public void Initialize()
		{
			VirtualMachine.VdbSetTraceOption("library-log", 1);
		}

		public void ReadLog()
		{
			MemoryStream ms = null;
			byte[] buffer = new byte[1024 * 128];
			int buflen = buffer.Length;
			StreamReader sr = null;

			try
			{
				int rc;
				do
				{
					// Reads 128 KiB chunks until the call returns zero or less; a negative return
					// ends the loop like an empty read.
					rc = VirtualMachine.DbgSpoolerRead(buffer, buflen);
					if (0 < rc)
					{
						ms = ms ?? new MemoryStream();
						ms.Write(buffer, 0, rc);
					}
				}
				while (0 < rc);

				// Nothing is logged when the spooler returned no data.
				if (null != ms)
				{
					ms.Position = 0;
					sr = new StreamReader(ms);
					while (true)
					{
						var line = sr.ReadLine();
						if (null != line)
						{
							Common.Log.Create(Common.LogSeverity.network)
								.WithHeader($"DBLIB: >{line}<")
								.Submit();
						}
						else break;
					}
				}
			}
			finally
			{
				// Disposing the reader also disposes the memory stream; the second Dispose does
				// nothing more.
				sr?.Dispose();
				ms?.Dispose();
			}
		}
		#endregion
	}
}
