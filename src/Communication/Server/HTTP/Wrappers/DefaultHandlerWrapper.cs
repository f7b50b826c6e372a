/*
 * Adapts a plain IHttpHandler to HttpHandlerWrapper, passing on only the HTTP context and ignoring
 * the session and the handler path.
 */
namespace Communication.Server.HTTP.Wrappers
{
    using System;
    using System.Web;
    using Communication.Interfaces;
    using IHttpHandler = Communication.Interfaces.IHttpHandler;

    class DefaultHandlerWrapper : HttpHandlerWrapper
    {
        protected IHttpHandler Handler { get; }

        public DefaultHandlerWrapper(IHttpHandler handler)
        {
            // A null handler is rejected at construction, so Process never runs on a missing
            // handler.
            Handler = handler ?? throw new ArgumentNullException();
        }

        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            Handler.ProcessRequest(context);
        }
    }
}
