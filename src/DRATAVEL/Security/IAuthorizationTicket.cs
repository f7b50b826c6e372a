namespace DRATAVEL.Security
{
	/// <summary>
	/// The caller of a CUBE function as the host resolved it: user, session and signing key, and
	/// how (and whether) the user was authenticated.
	/// </summary>
	public interface IAuthorizationTicket
	{
		bool IsAuthenticated { get; }
		string AuthenticationMethod { get; }
		string KeyIdentifier { get; }
		string SessionIdentifier { get; }
		string UserName { get; }
	}
}
