namespace Security.Interfaces
{
	/// <summary>
	/// Where a security protocol terminal stands in its exchange.
	/// </summary>
	public enum SecurityProtocolDisposition
	{
		unspecified,
		initial,
		pending,
		activation,
		password,
		ready,
	}
}
