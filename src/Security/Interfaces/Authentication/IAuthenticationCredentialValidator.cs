namespace Security.Interfaces.Authentication
{
	/// <summary>
	/// Checks a credential (such as a password key handle).
	/// </summary>
	public interface IAuthenticationCredentialValidator
	{
		bool AcceptCredential(object credential);
	}
}
