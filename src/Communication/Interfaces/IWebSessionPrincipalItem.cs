namespace Communication.Interfaces
{
	/// <summary>
	/// Marks session items that describe the session's principal.
	/// </summary>
	public interface IWebSessionPrincipalItem
	{
	}
}
