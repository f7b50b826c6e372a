/*
 * Defines an aggregate authentication exception; a null inner array becomes an empty one, since
 * AggregateException rejects null.
 */
using System;

namespace Communication.Exceptions {
	public class WebSessionAuthenticationException : AggregateException {
		public WebSessionAuthenticationException(string message, Exception[] inner = null)
			: base(message, inner ?? new Exception[0]) {
		}
	}
}
