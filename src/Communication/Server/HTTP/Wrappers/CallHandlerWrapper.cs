/*
 * Runs an IWebHandlerCall handler on a new task behind the async HTTP handler interface.
 * BeginProcessRequest builds a call context, starts the handler on a task, and returns that
 * context at once as the async result. EndProcessRequest rethrows any exception captured from the
 * handler, keeping its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Web;
using Communication.Interfaces;
using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;

namespace Communication.Server.HTTP.Wrappers
{
    class CallHandlerWrapper :  WebHandlerWrapper, IHttpAsyncHandler
    {
        public IWebHandlerCall Handler { get; }

        /// <summary>
        /// Marked volatile because the task writes it on its own thread and EndProcessRequest reads
        /// it on another.
        /// </summary>
        private volatile ExceptionDispatchInfo _error;

        public bool IsReusable => false;

        public CallHandlerWrapper(IWebHandlerCall handler) : base(handler)
        {
            Handler = handler;
        }

        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
        {
            // create execution context
            var cb_task = Handler;
            var cc = new HttpAsyncCallContext(context, cb, extraData);
            cc.SetWrapper(this, new HttpVirtualPath(context.Request.Path, null));

            // start call task
            new Task(() =>
            {
                try
                {
                    Process(cc);
                }
                catch (Exception ex)
                {
                    _error = ExceptionDispatchInfo.Capture(ex);
                    // In this method the call context is marked completed only on the failure
                    // path.
                    cc.SetCompleted();
                }
            }).Start();

            return cc;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            _error?.Throw();
        }

        public void Process(IHttpCallContext call)
        {
            Handler.Process(call);
        }
    }
}
