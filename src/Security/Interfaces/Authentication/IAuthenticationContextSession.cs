namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// An authentication context that establishes a session.
	/// </summary>
	public interface IAuthenticationContextSession
	{
		AuthenticationSessionInfo SessionInfo { get; }
	}
}
