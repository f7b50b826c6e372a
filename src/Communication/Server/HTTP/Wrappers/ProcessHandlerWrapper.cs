/*
 * Adapts an IWebHandlerProcess to the wrapper interface, calling its Process with the HTTP context
 * only and dropping the session and the handler path.
 */
using System.Web;
using Communication.Interfaces;

namespace Communication.Server.HTTP.Wrappers
{
    class ProcessHandlerWrapper : WebHandlerWrapper
    {
        private readonly IWebHandlerProcess _handler;

        public ProcessHandlerWrapper(IWebHandlerProcess handler) : base(handler)
        {
            _handler = handler;
        }

        public override void Process(HttpContextBase context, IWebBrowserSession session,  string hpath)
        {
            _handler.Process(context);
        }
    }
}
