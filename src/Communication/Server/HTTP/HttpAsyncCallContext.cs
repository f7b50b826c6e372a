/*
 * Tracks one asynchronous HTTP call as an IAsyncResult. It holds the request context, the
 * completion callback and the caller state, and later the session, handler wrapper and logical
 * path bound during processing. SetCompleted fires the callback only once.
 */
using System;
using Communication.Interfaces;
using System.Web;
using System.Threading;
using Communication.Interfaces.HTTP;

namespace Communication.Server.HTTP
{
	class HttpAsyncCallContext : IAsyncResult, IHttpCallContext
	{
		/// <summary>
		/// Shared by all instances; Interlocked.Increment in the constructor gives each call
		/// context a distinct ID, starting at 1.
		/// </summary>
		private static int _sequence = 0;
		/// <summary>
		/// Counts SetCompleted calls; only the call that raises it from 0 to 1 completes the
		/// context.
		/// </summary>
		private int _completed = 0;

		public HttpContextBase Context { get; private set; }

		public AsyncCallback Callback { get; private set; }

		public int ID { get; private set; }

		public bool IsCompleted { get; private set; }

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public object AsyncState { get; private set; }

		public bool CompletedSynchronously
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public IWebBrowserSession Session { get; private set; }

		public HttpVirtualPath LogicalPath { get; private set; }

		public Interfaces.HTTP.IHttpHandlerWrapper Wrapper { get; private set; }

		public HttpAsyncCallContext(HttpContextBase context, AsyncCallback cb, object extraData)
		{
			this.ID = Interlocked.Increment(ref _sequence);
			this.Context = context ?? throw new ArgumentNullException();
			this.Callback = cb ?? throw new ArgumentNullException();
			this.AsyncState = extraData;
		}

		public override string ToString() => "HTTPCC(" + this.Context + ", " + this.ID + ")";

		public void SetCompleted()
		{
			if (1 == Interlocked.Increment(ref this._completed))
			{
				// completed once...
				this.IsCompleted = true;
				this.Callback(this);
			}
		}

		public void BindToSession(IWebBrowserSession session)
		{
			// The first non-null session sticks. Binding the same session again passes, while a
			// different session, or null after binding, fails the check below.
			this.Session = this.Session ?? session;

			// validate
			if (session != this.Session)
				throw new InvalidOperationException("E2943-10: HTTP call context session already bound.");
		}

		public void SetWrapper(IHttpHandlerWrapper wrapper, HttpVirtualPath path)
		{
			this.Wrapper = wrapper;
			this.LogicalPath = path;
		}
	}
}
