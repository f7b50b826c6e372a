namespace DRATAVEL.Security
{
	/// <summary>
	/// Support class to provide a functional implementation of <see cref="IAuthorizationTicket"/> containing all ticket
	/// data in properties to be set by the authentication provider instance from which they are derived.
	/// </summary>
	/// 
	public class AuthorizationTicket : IAuthorizationTicket
	{
		public bool IsAuthenticated { get; set; }
		public string AuthenticationMethod { get; set; }
		public string KeyIdentifier { get; set; }
		public string Origin { get; set; }
		public string SessionIdentifier { get; set; }
		public string UserName { get; set; }
	}
}
