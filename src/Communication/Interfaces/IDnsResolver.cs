using System.Collections.Generic;
using System.Net;

namespace Communication.Interfaces {
	/// <summary>
	/// Resolves host names to addresses.
	/// </summary>
	public interface IDnsResolver {
		IEnumerable<IPAddress> GetHostAddresses (string hostname);
	}
}
