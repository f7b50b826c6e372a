/*
 * Defines a serializable exception taking either a message or an int code, which is placed in
 * parentheses inside a fixed message.
 */
using System;

namespace Communication.Exceptions {
	[global::System.Serializable]
	public class HttpHeaderFormatException : Exception {
		public HttpHeaderFormatException(int code)
			: base("E2388-02: HTTP header format error (" + code + ").") {
		}

		public HttpHeaderFormatException(string message) : base(message) {
		}
	}
}
