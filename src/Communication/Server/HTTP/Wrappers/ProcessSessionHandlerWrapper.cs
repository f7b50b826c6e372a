/*
 * Passes each request to an IWebHandlerProcessSession together with the session and a handler
 * path, and works the path out from the request when none is given.
 */
namespace Communication.Server.HTTP.Wrappers
{
    using System.Web;
    using Communication.Interfaces;

    class ProcessSessionHandlerWrapper : WebHandlerWrapper
    {
        private readonly IWebHandlerProcessSession _handler;

        public ProcessSessionHandlerWrapper(IWebHandlerProcessSession handler) : base(handler)
        {
            _handler = handler;
        }

        public override void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
        {
            // Without a given path, the handler's prefix, or "/" if it has none, is cut off the
            // request path. With prefix "/api", "/api/items" becomes "/items", and a path that
            // does not start with the prefix stays whole.
            if (null == hpath)
            {
                hpath = context.Request.Path;
                var prefix = _handler.Prefix ?? "/";
                if (hpath.StartsWith(prefix))
                {
                    hpath = hpath.Substring(prefix.Length);
                }
            }
            _handler.Process(context, session, hpath);
        }
    }
}
