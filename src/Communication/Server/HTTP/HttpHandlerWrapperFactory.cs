/*
 * Picks a wrapper for a handler object. A route handler is first resolved to its HTTP handler for
 * the given context, and a cloneable web handler is cloned. The result is then matched against the
 * supported handler interfaces, and creation fails with an ArgumentException when none matches.
 */
using System;
using Communication.Interfaces;
using System.Web;
using Communication.Interfaces.HTTP;

namespace Communication.Server.HTTP
{
	public class HttpHandlerWrapperFactory : IHttpHandlerWrapperFactory
	{
		public IHttpHandlerWrapper Create(object handler, object argument)
		{
			IHttpHandlerWrapper wrapper = null;

			// The argument must be an HttpContextBase or null; any other type throws
			// InvalidCastException here.
			var context = (HttpContextBase)argument;
			if (handler == null)
				throw new ArgumentException("E2692-02: HTTP wrapper requires handler argument.");

			var routehandler = handler as IRouteHandler;
			if (routehandler != null)
			{
				// apply generic logic of a routing-handler 
				handler = routehandler.GetHttpHandler(new RequestContext()
				{
					HttpContext = context,
				});
			}

			if (handler is IWebHandler)
			{
				// clone the prototype before attempting to create the specific, concrete wrapper
				var hclone = handler as IWebHandlerClone;
				if (hclone != null)
				{
					// trigger cloning...
					handler = hclone.Clone();
				}

				// Checked in this order, so a handler implementing several interfaces gets the
				// call wrapper first, then process-session, then plain process.
				if (handler is IWebHandlerCall)
				{
					wrapper = new Wrappers.CallHandlerWrapper((IWebHandlerCall)handler);
				}
				else if (handler is IWebHandlerProcessSession)
				{
					wrapper = new Wrappers.ProcessSessionHandlerWrapper((IWebHandlerProcessSession)handler);
				}
				else if (handler is IWebHandlerProcess)
				{
					wrapper = new Wrappers.ProcessHandlerWrapper((IWebHandlerProcess)handler);
				}
				else
				{
					wrapper = null;
				}
			}

			// Also reached by an IWebHandler that matches none of the three, which may still be
			// wrapped as an async or plain HTTP handler.
			if (wrapper == null)
			{
				var ahandler = handler as Interfaces.IHttpAsyncHandler;
				if (ahandler != null)
				{
					wrapper = new Wrappers.ProcessAsyncHandlerWrapper(ahandler);
				}
				else
				{
					var shandler = handler as Interfaces.IHttpHandler;
					if (shandler != null)
					{
						wrapper = new Wrappers.DefaultHandlerWrapper(shandler);
					}
				}
			}

			if (wrapper == null)
			{
				throw new ArgumentException("E2623-02: HTTP failed to create a wrapper for handler [" + handler + "].");
			}

			// Records the type of the resolved and possibly cloned handler, not of the object
			// passed in.
			wrapper.HandlerType = handler.GetType();
			return wrapper;
		}
	}
}
