/*
 * Event arguments for validating a network client: the endpoints are read from the TcpClient's
 * socket at construction, and the parameterless form leaves them null.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Communication.Interfaces {
	public class NetworkClientValidationEventArgs : EventArgs {
		public readonly EndPoint   RemoteEndPoint;
		public readonly EndPoint   LocalEndPoint;
		public Exception           CancelConnection;

		public NetworkClientValidationEventArgs () {
		}

		public NetworkClientValidationEventArgs (TcpClient client) {
			RemoteEndPoint = client.Client.RemoteEndPoint;
			LocalEndPoint  = client.Client.LocalEndPoint;
		}
	}
}
