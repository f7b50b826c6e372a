using System.Net;

namespace Communication.Interfaces
{
	/// <summary>
	/// A connection (session) a server holds open.
	/// </summary>
	public interface IServerSessionObject
	{
		EndPoint ClientEndPoint { get; }

		string ID { get; }

		object State { get; }
	}
}
