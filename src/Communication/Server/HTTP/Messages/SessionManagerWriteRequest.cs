using System;

using Communication.Interfaces;

namespace Communication.Server.HTTP.Messages
{
	/// <summary>
	/// Asks the session store to keep one item of a session (serialized content and its type).
	/// </summary>
	public class SessionManagerWriteRequest
	{
		public byte[] SessionIdentifier { get; set; }

		public string ItemKey { get; set; }

		public string ContentType { get; set; }

		public byte[] Content { get; set; }

		public DateTime Timestamp { get; set; }

		/// <summary>
		/// The authentication data, when the item is one (as it goes over the network).
		/// </summary>
		public SessionAuthenticationData SAD { get; set; }
	}
}
