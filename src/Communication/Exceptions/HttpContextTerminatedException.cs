/*
 * Defines an exception whose only constructor takes a message.
 */
using System;

namespace Communication.Exceptions {
	public class HttpContextTerminatedException : Exception {
		public HttpContextTerminatedException(string message) : base(message) {
		}
	}
}
