namespace Communication.Interfaces
{
	/// <summary>
	/// Marks the authentication data a session stores.
	/// </summary>
	public interface IWebSessionAuthenticationData
	{
	}
}
