using System;
using System.Threading;
using System.Web;

using Common;

using DORLERIA.Streams.Abstract;

using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Exceptions.Abstract;
using DRATAVEL.Security;
using DRATAVEL.Serialization;

using Serialization.OBTANOR;

namespace DRATAVEL.Network.Abstract
{
	/// <summary>
	/// One request of the CUBE web API in progress, and the call context of the CUBE functions it
	/// runs. The web handler begins it; OnBegin returns true when the work is done, or false when
	/// it goes on and ends with SetComplete. A failed task answers with a CUBE error indication.
	/// </summary>
	public abstract class WebTask : IAsyncResult, IFunctionCallContext
	{
		/// <summary>
		/// Content type of the CUBE binary (CUBE4450) bodies of requests and responses.
		/// </summary>
		public const string CubeContentType = "x-application/cube4450";

		protected WebTask (WebCallContext cc)
		{
			CallContext = cc ?? throw new ArgumentNullException (nameof (cc));
			_da = new Lazy<IDRATAVELDA> (() => Dispatcher.GetDatabaseAccessor (Ticket));
			_done = new ManualResetEvent (false);
		}

		public override string ToString () => GetType ().Name;

		#region Request

		public WebCallContext CallContext { get; }
		public HttpContextBase Context => CallContext.HttpContext;
		public HttpRequestBase Request => Context.Request;
		public HttpResponseBase Response => Context.Response;

		protected virtual bool ShowVerbose => WebTaskFactory.ShowVerbose || ClassTrace.IsTraceEnabled (typeof (DRATAVELHandlerTraceFlag));

		#endregion

		#region IFunctionCallContext

		public IDRATAVELDA DA => _da.Value;
		public ILocalStreamRepository LSR => Dispatcher.LSR;
		public IAuthorizationTicket Ticket => CallContext.Ticket;
		public INotificationManager Notifications => Dispatcher.Notifications;
		public object HC => Context;
		public IWebDispatcher Dispatcher => CallContext.Dispatcher;

		#endregion

		#region IAsyncResult

		public object AsyncState => CallContext.ExtraData;
		public WaitHandle AsyncWaitHandle => _done;
		public bool CompletedSynchronously { get; private set; }
		public bool IsCompleted { get; private set; }

		/// <summary>
		/// The error the task failed with; null where it succeeded.
		/// </summary>
		public Exception Error { get; private set; }

		#endregion

		#region Work

		/// <summary>
		/// Starts the work of the request.
		/// </summary>
		/// <returns>True where the work is done; false where SetComplete will be called.</returns>
		protected abstract bool OnBegin ();

		/// <summary>
		/// Called once the work is done without error, before the response is completed.
		/// </summary>
		protected virtual void OnEnd ()
		{
		}

		/// <summary>
		/// Runs OnBegin; a failure in it completes the task with that error.
		/// </summary>
		public void Begin ()
		{
			bool done;

			try
			{
				done = OnBegin ();
			}
			catch (Exception error)
			{
				CompletedSynchronously = true;
				SetComplete (error);
				return;
			}

			if (done)
			{
				CompletedSynchronously = true;
				SetComplete (null);
			}
		}

		/// <summary>
		/// Completes the request: a failed one (or one whose OnEnd fails) is answered with an error
		/// status and a CUBE error indication; then the web handler's callback is called.
		/// </summary>
		public void SetComplete (Exception error)
		{
			if (IsCompleted)
			{
				return;
			}

			if (error == null)
			{
				try
				{
					OnEnd ();
				}
				catch (Exception xend)
				{
					error = xend;
				}
			}

			if (error != null)
			{
				Error = error = error.PruneToSignificant ();
				Warning (true, "W4267-16: CUBE web API task [" + this + "] failed: " + error.Message, error);
				WriteError (error);
			}

			IsCompleted = true;
			_done.Set ();
			CallContext.Callback?.Invoke (this);
		}

		/// <summary>
		/// Waits for the task to complete, as the web handler ends the request; an error is already
		/// answered by then.
		/// </summary>
		public void End ()
		{
			if (!IsCompleted)
			{
				_done.WaitOne ();
			}
		}

		private void WriteError (Exception error)
		{
			try
			{
				Response.StatusCode = GetStatusCode (error);
				Response.ContentType = CubeContentType;

				var indication = new ErrorIndication
				{
					ErrorMessage = error.ToSummaryString (),
					StatusCode = error is CubeException cx ? cx.Code : ErrorStatusCode.Unspecified,
				};

				DRATAVELFactory.GetSerializer ().SerializeToStream (Response.OutputStream, indication);
			}
			catch (Exception xwrite)
			{
				Warning (true, "W4267-17: CUBE web API error response was not written: " + xwrite.Message, xwrite);
			}
		}

		private static int GetStatusCode (Exception error)
		{
			switch (error)
			{
			case CubeAccessException _:
			case CubeAuthenticationException _:
				return 403;
			case ContentUnavailableException _:
				return 404;
			case ArgumentException _:
			case FormatException _:
				return 400;
			default:
				return 500;
			}
		}

		#endregion

		#region Diagnostics

		protected void Check (bool condition, string message)
		{
			if (!condition)
			{
				throw new ArgumentException (message);
			}
		}

		protected void Trace (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug ().WithHeader ("[{0,-30}] {1}", this, message).WithData (data).Submit ();
			}
		}

		protected void Warning (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateWarning ().WithHeader ("[{0,-30}] {1}", this, message).WithData (data).Submit ();
			}
		}

		#endregion

		private readonly Lazy<IDRATAVELDA> _da;
		private readonly ManualResetEvent _done;
	}
}
