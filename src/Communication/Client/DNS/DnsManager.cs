using System.Collections.Generic;
using System.Net;

using Communication.Interfaces;

namespace Communication.Client.DNS {
	/// <summary>
	/// Holds the resolver used where no other is given; by default the system's.
	/// </summary>
	public static class DnsManager {
		/// <summary>
		/// Asks the operating system's resolver.
		/// </summary>
		private class SystemResolver : IDnsResolver {
			public IEnumerable<IPAddress> GetHostAddresses (string hostname) => Dns.GetHostAddresses (hostname);

			public override string ToString () => "system";
		}

		public static IDnsResolver DefaultResolver { get; set; } = new SystemResolver ();
	}
}
