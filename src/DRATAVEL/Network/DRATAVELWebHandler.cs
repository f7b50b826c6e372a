using System;
using System.Threading.Tasks;
using System.Web;

using Common;

using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network
{
	/// <summary>
	/// The HTTP handler of a CUBE host, mapped at the root of its web server: each request
	/// becomes the web task of its API method (WebTaskFactory), which runs against the dispatcher.
	/// </summary>
	internal class DRATAVELWebHandler : IHttpAsyncHandler
	{
		public DRATAVELWebHandler (IWebDispatcher dispatcher)
		{
			Dispatcher = dispatcher ?? throw new ArgumentNullException (nameof (dispatcher));
		}

		public IWebDispatcher Dispatcher { get; }

		public bool IsReusable => true;

		public override string ToString () => GetType ().Name;

		public IAsyncResult BeginProcessRequest (HttpContextBase context, AsyncCallback cb, object extraData)
		{
			WebTask task;

			try
			{
				task = WebTaskFactory.Create (new WebCallContext (context, Dispatcher, cb, extraData));
			}
			catch (Exception error)
			{
				// A request no task can be made for (an unknown API method, a path outside the
				// application) is refused here.
				error = error.PruneToSignificant ();
				Log.CreateWarning ().WithHeader ("W4267-21: CUBE web API request " + context.Request.HttpMethod + " " + context.Request.Path.Quote () + " refused: " + error.Message).Submit ();
				context.Response.StatusCode = error is ArgumentException ? 400 : 500;

				var done = Task.FromResult (extraData);
				cb?.Invoke (done);
				return done;
			}

			task.Begin ();
			return task;
		}

		public void EndProcessRequest (IAsyncResult result)
		{
			(result as WebTask)?.End ();
		}
	}
}
