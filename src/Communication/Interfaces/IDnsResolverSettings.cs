using System.Net;

namespace Communication.Interfaces {
	/// <summary>
	/// The DNS server a resolver asks.
	/// </summary>
	public interface IDnsResolverSettings {
		IPAddress ServerAddress { get; set; }

		int ServerPort { get; set; }
	}
}
