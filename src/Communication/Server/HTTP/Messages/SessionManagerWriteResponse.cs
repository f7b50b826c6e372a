namespace Communication.Server.HTTP.Messages
{
	/// <summary>
	/// Whether the session store took the item.
	/// </summary>
	public class SessionManagerWriteResponse
	{
		public bool Success { get; set; }
	}
}
