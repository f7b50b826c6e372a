/*
 * Function call context whose data accessor, stream repository, ticket, notification manager and
 * dispatcher are all set by the caller; HC is always null.
 */
using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.Network.Abstract;

using DORLERIA.Streams.Abstract;

namespace DRATAVEL.Network
{
	internal class SupervisorFCC : IFunctionCallContext
	{
		public IDRATAVELDA DA { get; set; }
		public ILocalStreamRepository LSR { get; set; }
		public IAuthorizationTicket Ticket { get; set; }
		public INotificationManager Notifications { get; set; }

		public object HC => null;
		public IWebDispatcher Dispatcher { get; set; }
	}
}
