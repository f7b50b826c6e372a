using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Communication.Interfaces;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Context;

namespace Communication.Server.HTTP.Implementation.Server
{
	/// <summary>
	/// Holds the open connections (contexts) and counts connections and calls.
	/// </summary>
	public abstract class HttpServer04Contexts : HttpServer03Routing
	{
		private readonly object _contextlock = new object();
		private readonly HashSet<HttpContextLocal> _contexts = new HashSet<HttpContextLocal>();
		private int _callcount;

		public override int ConnectionCount { get { lock(_contextlock) return _contexts.Count; } }

		public override int CallCount => _callcount;

		protected HttpServer04Contexts()
		{
			AddHandler<UnRegisterContextEvent>(ProcessUnRegisterContext);
		}

		/// <summary>
		/// The open connections.
		/// </summary>
		public IEnumerable<IServerSessionObject> GetSessions()
		{
			lock(_contextlock) return _contexts.OfType<IServerSessionObject>().ToArray();
		}

		internal void ReportCall() => Interlocked.Increment(ref _callcount);

		protected override void DispatchClient(TcpClient client)
		{
			var context = new HttpContext0Z((HttpServer)this, client);
			lock(_contextlock) _contexts.Add(context);
			OnContextCreated(context);
			context.Start();
		}

		protected override void CloseContexts()
		{
			HttpContextLocal[] contexts;
			lock(_contextlock) contexts = _contexts.ToArray();
			foreach(var context in contexts) context.Close();
		}

		private void ProcessUnRegisterContext(UnRegisterContextEvent e)
		{
			lock(_contextlock) _contexts.Remove(e.Context);
		}
	}
}
