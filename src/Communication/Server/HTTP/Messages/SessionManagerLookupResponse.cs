namespace Communication.Server.HTTP.Messages
{
	/// <summary>
	/// The stored item (content and content type), if the lookup succeeded.
	/// </summary>
	public class SessionManagerLookupResponse
	{
		public bool Success { get; set; }

		public string ContentType { get; set; }

		public byte[] Content { get; set; }
	}
}
