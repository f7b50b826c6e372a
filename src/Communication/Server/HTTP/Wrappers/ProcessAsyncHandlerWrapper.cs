/*
 * Wraps an async HTTP handler as an HttpHandlerWrapper that supports only the Begin/End pattern.
 * Both of those calls are forwarded unchanged, and the synchronous Process always throws
 * NotSupportedException.
 */
namespace Communication.Server.HTTP.Wrappers
{
    using System;
    using System.Web;
    using Communication.Interfaces;
    using IHttpAsyncHandler = Communication.Interfaces.IHttpAsyncHandler;


    class ProcessAsyncHandlerWrapper : HttpHandlerWrapper, IHttpAsyncHandler
    {
        private readonly IHttpAsyncHandler _handler;

        public bool IsReusable => false;

        /// <summary>
        /// The prefix is taken from the wrapped handler only when that handler also implements
        /// IWebHandler; otherwise it is null.
        /// </summary>
        public override string Prefix => (_handler as IWebHandler)?.Prefix;

        public ProcessAsyncHandlerWrapper(IHttpAsyncHandler handler)
        {
            // A null handler is rejected at construction.
            _handler = handler ?? throw new ArgumentNullException();
        }

        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            throw new NotSupportedException("E2623-04: HTTP async handler wrapper does not support synchronous execution.");
        }

        public IAsyncResult BeginProcessRequest(HttpContextBase context, AsyncCallback cb, object extraData)
        {
            return _handler.BeginProcessRequest(context, cb, extraData);
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            _handler.EndProcessRequest(result);
        }
    }
}
