using System;
using System.IO;

namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// The side of an HTTP connection that a protocol service (a WebSocket, for example) sees once
	/// the connection has left HTTP and runs in raw mode.
	/// </summary>
	public interface IRawSocketContext
	{
		/// <summary>
		/// The context (connection) identifier.
		/// </summary>
		int ID { get; }

		/// <summary>
		/// The connection's byte stream (plain or SSL); valid once raw mode has been entered.
		/// </summary>
		Stream Socket { get; }

		/// <summary>
		/// Whether the underlying connection is still open.
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Hands the connection over to <paramref name="service"/> once the current response has
		/// been sent; the service is started with <paramref name="rsparam"/>.
		/// </summary>
		void SwitchToRawMode(IRawSocketService service, object rsparam = null);

		/// <summary>
		/// Sets (or replaces) the timer kept under <paramref name="key"/>; seconds.
		/// </summary>
		void SetTimeout(object key, double timeout, Action action);

		/// <summary>
		/// Cancels the timer kept under <paramref name="key"/>.
		/// </summary>
		void ClearTimeout(object key);

		/// <summary>
		/// Tells the connection it is still in use, so its idle timeout starts over.
		/// </summary>
		void ExtendSession();
	}
}
