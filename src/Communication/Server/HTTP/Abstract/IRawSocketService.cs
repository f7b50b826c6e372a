using System;

namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// A protocol service that takes over an HTTP connection in raw mode.
	/// </summary>
	public interface IRawSocketService
	{
		/// <summary>
		/// Raised once when the service has ended; the connection then closes.
		/// </summary>
		event EventHandler Closed;

		/// <summary>
		/// Starts the service on the connection, with the parameter given to SwitchToRawMode.
		/// </summary>
		void Start(IRawSocketContext context, object rsparam);

		/// <summary>
		/// Stops the service, for example because the connection is closing.
		/// </summary>
		void Stop(IRawSocketContext context);
	}
}
