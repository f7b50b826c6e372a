namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// Describes the session an authentication context established.
	/// </summary>
	public class AuthenticationSessionInfo
	{
	}
}
