using System;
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
        /// False: the wrapper is not reused for other requests.
        /// </summary>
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
            new Task(() => Process(cc)).Start();

            return cc;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            ;
        }

        public void Process(IHttpCallContext call)
        {
            Handler.Process(call);
        }
    }
}
