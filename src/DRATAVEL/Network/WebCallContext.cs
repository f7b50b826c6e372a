/*
 * Carries one web request's HTTP context, dispatcher, async callback and extra data, all fixed at
 * construction. Ticket alone is settable and starts null; WebTaskFactory.Create fills it in before
 * choosing a task.
 */
using System;
using System.Web;

using Common;

using Communication.Interfaces.HTTP;

using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Abstract;

using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using DRATAVEL.Serialization;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network
{
	public class WebCallContext
	{
		public IAuthorizationTicket Ticket { get; set; }
		public object ExtraData { get; }
		public IWebDispatcher Dispatcher { get; }
		public HttpContextBase HttpContext { get; }
		public AsyncCallback Callback { get; }

		public WebCallContext(HttpContextBase context, IWebDispatcher dispatcher, AsyncCallback cb, object extraData)
		{ 
			HttpContext = context;
			Dispatcher = dispatcher;
			ExtraData = extraData;
			Callback = cb;
		}
	}
}
