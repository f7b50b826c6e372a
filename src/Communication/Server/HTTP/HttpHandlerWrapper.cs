/*
 * Base for handler wrappers that supplies defaults: a null prefix that cannot be set, no services,
 * and a synchronous Process that throws, so only subclasses that override Process support
 * synchronous execution.
 */
using System;
using System.Web;
using Communication.Interfaces;

namespace Communication.Server.HTTP
{
	abstract class HttpHandlerWrapper : Interfaces.HTTP.IHttpHandlerWrapper, IWebHandlerProcessSession
	{
		public virtual string Prefix
		{
			get
			{
				return null;
			}
			set
			{
				throw new InvalidOperationException("E2080-13: HTTP wrapper cannot assign a prefix to [" + this + "].");
			}
		}

		public Type HandlerType { get; set; }

		public virtual object GetService(Type stype)
		{
			return null;
		}

		public virtual void Process(HttpContextBase context, IWebBrowserSession session, string hpath)
		{
			throw new NotSupportedException("E2943-03: HTTP handler [" + this + "] does not support synchronous execution.");
		}
	}
}
