/*
 * Defines a WebSocket server exception that only forwards a message to Exception.
 */
using System;

namespace Communication.Exceptions {
	public class WebSocketServerException : Exception {
		public WebSocketServerException(string message)
			: base(message) {
		}
	}
}
