/*
 * Holds an HTTP connection's endpoints, start time, byte counts, application and secure flag;
 * StartTime carries a ColumnDescriptor attribute naming 'date-time'.
 */
using System;

using Common;

namespace Communication.Interfaces.HTTP.MIF {
	public class HttpConnectionMI {
		public string     RemoteEndPoint;
		public string     LocalEndPoint;
		[ColumnDescriptor("date-time", false, null, false, false, null, 0, null, null, null, null, null)]
		public DateTime   StartTime;
		public long       BytesReceived;
		public long       BytesSent;
		public string     Application;
		public bool       IsSecure;
	}
}
