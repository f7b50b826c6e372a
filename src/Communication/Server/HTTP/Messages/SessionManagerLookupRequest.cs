namespace Communication.Server.HTTP.Messages
{
	/// <summary>
	/// Asks the session store for one item of a session.
	/// </summary>
	public class SessionManagerLookupRequest
	{
		public byte[] SessionIdentifier { get; set; }

		public string ItemKey { get; set; }
	}
}
