namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// A local authentication session of a named user.
	/// </summary>
	public interface IAuthenticationSession
	{
		string AuthenticatedName { get; }
	}
}
