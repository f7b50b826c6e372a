/*
 * Holds an HTTP server's key, endpoint, running state, connection count, start time and
 * implementation name.
 */
using System;

namespace Communication.Interfaces.HTTP.MIF {
	public class HttpServerMI {
		public string     Key;
		public string     EndPoint;
		public bool       Running;
		public int        ConnectionCount;
		public DateTime   StartTime;
		public string     Implementation;
	}
}
