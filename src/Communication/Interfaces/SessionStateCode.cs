namespace Communication.Interfaces
{
	/// <summary>
	/// The kind of state a web session is in.
	/// </summary>
	public enum SessionStateCode
	{
		None,
		Pairing,
		Authenticated,
	}
}
