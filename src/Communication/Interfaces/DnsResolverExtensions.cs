/*
 * Adds fluent setters for a DNS resolver's server address or endpoint. A null argument leaves the
 * resolver untouched, and a resolver that does not implement IDnsResolverSettings throws
 * NotSupportedException. In every other case the same resolver is returned, so calls can be
 * chained.
 */
using System;
using System.Net;

namespace Communication.Interfaces {
	public static class DnsResolverExtensions {
		public static IDnsResolver WithServerAddress (this IDnsResolver r, IPAddress ip) {
			if (ip != null) {
				if (r is IDnsResolverSettings s)
					s.ServerAddress = ip;
				else
					throw new NotSupportedException(
						"E2778-06: DNS resolver [" + r + 
						"] does not support settings."
					);
			}
			return r;
		}

		public static IDnsResolver WithServerEndPoint (this IDnsResolver resolver, IPEndPoint ep) {
			if (ep != null) {
				if (resolver is IDnsResolverSettings s) {
					s.ServerAddress = ep.Address;
					s.ServerPort    = ep.Port;
				} else
					throw new NotSupportedException(
						"E2778-07: DNS resolver [" + resolver + 
						"] does not support settings."
					);
			}
			return resolver;
		}
	}
}
