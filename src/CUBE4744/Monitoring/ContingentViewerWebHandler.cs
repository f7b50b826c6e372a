/*
 * Serves the contingent viewer over HTTP as an asynchronous handler built on a stateful event
 * queue. BeginProcessRequest parses each request into a GetEvent or CallEvent, queues it, and
 * returns it as the IAsyncResult; the queue hands it to ProcessGet or ProcessCall. A POST body is
 * a JSON ViewerRequest whose Action selects a ViewerOperation, and a continuation serialises that
 * operation's Results, or its error, into a JSON CommandResult. A GET path names a contingent and
 * a content item that is streamed from that contingent's viewer. Every path ends by calling
 * Complete on the event, and EndProcessRequest then calls WaitAndValidate on that same event.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Threading.Tasks;
using System.IO;

using Communication.Interfaces;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

using Common;
using Common.Stateful;
using CUBE4744.Monitoring.Abstract;

namespace CUBE4744.Monitoring
{
    public class ContingentViewerWebHandler : StatefulObject, IHttpAsyncHandler
    {
        #region IHttpAsyncHandler Members

        /// <summary>
        /// Per-request data travels in ContextEvent objects rather than in fields, which is what
        /// lets one instance be reused.
        /// </summary>
        public bool IsReusable => true;

        #endregion

        #region Local Members

        public CUBE4744ContingentManager CMM => CUBE4744ContingentManager.Instance;

        /// <summary>
        /// One serializer, with its settings and type binder, is shared by all requests, both for
        /// reading POST bodies and for writing replies.
        /// </summary>
        private CUBE4744.Monitoring.Serialization.ContingentViewerSerialization Serializer { get; }

        #endregion

        #region Constructors

        public ContingentViewerWebHandler()
        {
            Serializer = new CUBE4744.Monitoring.Serialization.ContingentViewerSerialization();

            // Registers ProcessCall and ProcessGet for the two event types that ParseRequest
            // produces.
            AddHandler<CallEvent>(ProcessCall);
            AddHandler<GetEvent>(ProcessGet);

            DRATAVEL.Serialization.CUBE4450Serializer.Initialize();

            // The flag is set on the process-wide manager singleton, so it affects every user of
            // that manager, not just this handler.
            CUBE4744ContingentManager.Instance.EnableSimulator = true;
        }

        #endregion

        #region Debugging

        protected override bool ShowEvents => false;

        /// <summary>
        /// ShowCalls is fixed to false, so TraceCall logs nothing while this stays as it is.
        /// </summary>
        protected bool ShowCalls => false;

        /// <summary>
        /// Logs one line per direction, '====&gt;' on entry and '&lt;===='  on reply. Severity
        /// becomes Error when an error is passed, and the operation's type name is quoted.
        /// </summary>
        private void TraceCall(CallEvent e, string prefix, Exception error = null, object data = null)
		{
			if (ShowCalls)
			{
                Log.Create(error == null ? LogSeverity.Trace : LogSeverity.Error)
                    .WithHeader("[{0,-30}] M4777-16: CUBE viewer {1} {2,-20} {3,-6} {4}", this, prefix, e.Operation?.ToString().SQLIDQuote(), e.Context.Request.HttpMethod, error?.Message)
                    .WithExceptionData(error)
                    .WithFormattedData(data)
                    .Submit();
			}
		}

		#endregion

		#region IHttpAsyncHandler Members

		/// <summary>
		/// Parsing runs synchronously here, so an unsupported method or a bad body throws from this
		/// method before anything is queued. The returned ContextEvent doubles as the IAsyncResult.
		/// extraData becomes its AsyncState, and the callback is attached to OnComplete before the
		/// event is queued, so a fast completion cannot fire before the callback is attached.
		/// </summary>
		public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
		{
			ContextEvent appc = ParseRequest(context);

			appc.AsyncState = extraData;

			if (cb != null)
			{
				appc.OnComplete += (object sender, EventArgs args) => { cb(appc); };
			}

			QueueEvent(appc);

			return appc;
		}

        /// <summary>
        /// Rejects any IAsyncResult that did not come from BeginProcessRequest.
        /// </summary>
        public void EndProcessRequest(IAsyncResult result)
        {
            if (result is ContextEvent e)
            {
                e.WaitAndValidate();
            }
            else
            {
                throw new ArgumentException("E4777-04: context event expected.");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The queued flag records whether the operation was started. Once it was,
        /// OperationComplete owns completing the event. If OperationCreate or tracing throws first,
        /// the event is completed here with the failure instead, so only one path completes it.
        /// </summary>
        private void ProcessCall(CallEvent e)
		{
            bool           queued = false;
            Exception     failure = null;
            
            try
			{
				ViewerOperation    eo = e.Operation = OperationCreate(e);

				TraceCall(e, "====>", data: e.Request);            
				
				// ContinueWith runs whether the task succeeded or faulted, so OperationComplete
				// sees both cases through t.
				eo.Start().ContinueWith(t => OperationComplete(e, t));

                queued = true;
            }
            catch (Exception x)
			{
				failure = x.PruneToSignificant();

                Warning(true, "W4777-12: CUBE viewer POST failed:", failure);
			}

            if (!queued)
            {
                e.Complete(failure);
            }
        }

		/// <summary>
		/// Follows the same pattern as ProcessCall: after GetWork is called, GetWork completes the
		/// event itself. This method completes it only when GetWork throws synchronously.
		/// </summary>
		private void ProcessGet(GetEvent e)
		{
			bool        async = false;
			Exception failure = null;

			try
			{
				GetWork(e);

				async = true;
			}
			catch (Exception x)
			{
				failure = x.PruneToSignificant();

				Warning(true, "W4783-09: CUBE viewer GET failed:", failure);
			}

			if (!async)
			{
				e.Complete(failure);
			}
		}

		#endregion

		#region POST method

		/// <summary>
		/// Maps the request's Action string to a new operation; for example "node-listing" yields a
		/// NodeListingOperation. An unknown action throws, which ProcessCall turns into a failed
		/// completion. A new instance is built for each call, so Results never carries over between
		/// requests.
		/// </summary>
		private ViewerOperation OperationCreate(CallEvent e)
		{
            ViewerOperation ov;

			switch (e.Request.Action)
			{
                case "contingent-listing":
                    ov = new Operations.ContingentListing();
                    break;

                case "contingent-connect":
                    ov = new Operations.ContingentConnect();
                    break;

                case "contingent-overview":
                    ov = new Operations.ContingentOverviewOperation();
                    break;

                case "simulator-start":
                    ov = new Operations.SimulatorStart();
                    break;

                case "node-listing":
                    ov = new Operations.NodeListingOperation();
                    break;

                case "connection-listing":
                    ov = new Operations.ConnectionListingOperation();
                    break;

                default:
                    throw new NotSupportedException($"E4777-13: CUBE viewer action {e.Request.Action.Quote()} was not supported.");
            }

            ov.Request = e.Request;

            return ov;
        }

        /// <summary>
        /// Builds a reply even when the operation failed. The status stays completed, HasErrors is
        /// set, and an error item is placed ahead of whatever Results the operation had already
        /// added. failure is reset after a successful write because the error is then reported
        /// inside the JSON body, so only a failure while writing the reply reaches e.Complete.
        /// </summary>
        private void OperationComplete(CallEvent e, Task t)
        {
            QUASADEX.Commands.CommandResult result;
            Exception          failure = null;
            HttpResponseBase  response = e.Context.Response;
            ViewerOperation         eo = e.Operation;
            
            result = new QUASADEX.Commands.CommandResult
            {
                Status = QUASADEX.Commands.CommandStatusCode.completed
            };

            try
            {
                // t.Exception is the task's AggregateException; it passes through
                // PruneToSignificant before being converted to an error item.
                if (t.Exception is Exception x)
                {
                    failure = x.PruneToSignificant();

                    result.HasErrors = true;
                    result.Items.Add(QUASADEX.Converter.ErrorInfoBasicConverter.GetErrorInfo(failure));
                }

                // On failure this still appends any partial results that were added before Run
                // threw.
                result.Items.AddRange(eo.Results);

                response.ContentType = "application/json";
                
                // Serialize is called with leaveopen left false, so the writer closes the response
                // OutputStream when it finishes; ContentType must therefore be set before this
                // call.
                Serializer.Serialize(result, response.OutputStream);

                TraceCall(e, "<====", failure, result);
                failure = null;
            }
            catch (Exception x)
            {
                failure = x.PruneToSignificant();
            }

            e.Complete(failure);
        }

		#endregion

		#region GET method

		/// <summary>
		/// Handles the request shapes that ParseGET produces. With a contingent name, content is
		/// streamed from that contingent's viewer; with neither a contingent name nor a content
		/// identifier, a plain-text readiness message is written. Errors are caught and passed to
		/// e.Complete, so completion is signalled through the event in every case.
		/// </summary>
		private async Task GetWork(GetEvent e)
        {
            using Stream       content = null;
            HttpResponseBase  response = e.Context.Response;
            Exception          failure = null;

            try
            {
                if (e.ContingentName != null)
                {
                    IContingentViewer viewer = CMM.GetViewer(e.ContingentName);

                    Trace(true, "M4783-12: CUBE viewer GET parameters:", new { e.ContingentName, e.Format, e.Context.Request.Path }.ToDebugString());

                    // The viewer picks a reader from the identifier and the format, which is the
                    // extension including its dot, for example ".csv". The reader's ContentType
                    // becomes the response's content type.
                    CUBE4744.Monitoring.Abstract.IContentReader reader = await viewer.GetContentReader(e.ContentIdentifier, e.Format);

                    response.ContentType = reader.ContentType;

                    await reader.Read(response.OutputStream);
                }
                else if (e.ContentIdentifier != null)
                {
                    throw new NotImplementedException("R4783-10: TODO: get general content");
                }
                else
                {
                    response.ContentType = "text/plain";
                    response.Write("M4784-13: CUBE contingent viewer API ready.");
                }
            }
            catch (Exception x)
            {
                failure = x.PruneToSignificant();

                Warning(true, "W4783-11: CUBE viewer GET failed: " + failure.Message, failure);
            }

            e.Complete(failure);
        }

		#endregion

        #region Local Members

        /// <summary>
        /// Only GET and POST are accepted; any other method throws before an event is created.
        /// </summary>
        private ContextEvent ParseRequest(HttpContextBase context)
        {
            ContextEvent request;
            HttpRequestBase        req = context.Request;

            switch (req.HttpMethod)
            {
                case "GET":
                    request = ParseGET(context);
                    break;

                case "POST":
                    request = ParsePOST(context);
                    break;

                default:
                    throw new NotSupportedException($"E4777-09: CUBE viewer method unsupported.");
            }

            return request;
        }

        /// <summary>
        /// The whole body is read as polymorphic JSON with its type name resolved by the
        /// serializer's binder. The result must be a ViewerRequest, which replaces the empty one
        /// that CallEvent created; any other type is refused.
        /// </summary>
        private ContextEvent ParsePOST(HttpContextBase context)
        {
            CallEvent e = new CallEvent(context);
            object body = Serializer.Deserialize(context.Request.InputStream);

            if (body is CUBE4744.Monitoring.Data.ViewerRequest c)
            {
                e.Request = c;
            }
            else
            {
                throw new NotSupportedException($"E4777-09: CUBE viewer argument [{body}] unsupported.");
            }

            return e;
        }

        /// <summary>
        /// Splits the path on '/' and drops empty parts and every "api" segment. The first
        /// remaining segment must pass host-name validation and becomes the contingent name. For
        /// example, /api/alpha/nodes.csv gives ContingentName alpha, ContentIdentifier nodes and
        /// Format .csv, provided alpha passes validation. A path of just /api sets neither field.
        /// </summary>
        private ContextEvent ParseGET(HttpContextBase context)
		{
			string[]                segments = context.Request.Path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			GetEvent                       e = new GetEvent
                                               (
                                                   context
                                               );

            foreach (string s in segments)
			{
				if (s == "api")
					continue;

				if (e.ContingentName != null)
				{
					// Each segment after the contingent name overwrites these fields, so only the
					// last one counts.
					e.ContentIdentifier = Path.GetFileNameWithoutExtension(s);
					e.Format = Path.GetExtension(s);
				}
				else if (NameValidation.ValidateHostName(s))
				{
					e.ContingentName = s;
				}
				else
				{
					throw new ArgumentException("E4783-08: segment " + s.Quote() + " was not accepted.");
				}
			}
			
            return e;
		}

        #endregion

        #region Event Classes

        /// <summary>
        /// Common base for queued requests. It carries the HTTP context and is also the
        /// IAsyncResult returned to ASP.NET.
        /// </summary>
        private abstract class ContextEvent : WaitableEventAsyncResult
        {
            public HttpContextBase Context { get; }

            internal string    Tag;

            public ContextEvent(HttpContextBase context)
            {
                Context = context;
            }
        }

        private class GetEvent : ContextEvent
		{
            public string   ContingentName;
            public string ContentIdentifier;
            public string           Format;

            public GetEvent(HttpContextBase context) : base(context)
            {}
        }

		private class CallEvent : ContextEvent
		{
			public ViewerOperation Operation { get; set; }

            public CUBE4744.Monitoring.Data.ViewerRequest Request { get; set; }

			/// <summary>
			/// Request starts as an empty ViewerRequest until ParsePOST replaces it; Tag records
			/// the HTTP method and path.
			/// </summary>
			public CallEvent(HttpContextBase context) : base(context)
			{
                Request = new CUBE4744.Monitoring.Data.ViewerRequest();
                Tag = Context.Request.HttpMethod + " " + Context.Request.Path;
			}
			
            public override string ToString() => GetType().Name;
        }

        #endregion
    }
}
