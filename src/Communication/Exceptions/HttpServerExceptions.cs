/*
 * Defines HTTP server exceptions that derive directly from Exception. Most only pass a message to
 * the base; the configuration exception also has a parameterless form and a message-plus-inner
 * form, the busy exception has a fixed message, and only the busy and unmapped-URI exceptions are
 * marked serializable.
 */
using System;
using Common;

namespace Communication.Exceptions {
	public class HttpServerConfigurationException : Exception {
		public HttpServerConfigurationException() : base() {}

		public HttpServerConfigurationException(string message, Exception innerException) : base(message, innerException) {}
	}

	public class HttpServerErrorException : Exception {
		public HttpServerErrorException(string message) : base(message) {
		}
	}

	public class HttpServerTerminatedException : Exception {
		public HttpServerTerminatedException(string message) : base(message) {
		}
	}

	public class HttpServerTimeoutException : Exception {
		public HttpServerTimeoutException(string message) : base(message) {
		}
	}

	[global::System.Serializable]
	public class ServerBusyException : Exception {
		public ServerBusyException() : base ("server is busy.") {}
	}

	public class ServerSecurityException : Exception {
		public ServerSecurityException (string message, Exception inner = null) : base (message, inner) {}
	}

	[global::System.Serializable]
	public class UriNotMappedException : Exception {
		/// <summary>
		/// The path is quoted via the Quote extension in single-quote format before being joined to
		/// the fixed text.
		/// </summary>
		public UriNotMappedException (string uri) : base ("E2075-06: no handler associated with virtual path " + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".") {}
	}
}
