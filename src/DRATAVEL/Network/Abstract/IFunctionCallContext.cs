using DORLERIA.Streams.Abstract;

using DRATAVEL.Security;

namespace DRATAVEL.Network.Abstract
{
	/// <summary>
	/// What one call of a CUBE function runs with: the database accessor, the local stream
	/// repository, the caller's ticket, the notification hub, the HTTP context (none for calls
	/// that do not come over HTTP) and the host's dispatcher.
	/// </summary>
	public interface IFunctionCallContext
	{
		IDRATAVELDA DA { get; }
		ILocalStreamRepository LSR { get; }
		IAuthorizationTicket Ticket { get; }
		INotificationManager Notifications { get; }
		object HC { get; }
		IWebDispatcher Dispatcher { get; }
	}
}
