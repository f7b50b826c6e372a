/*
 * Fixed ticket that reports itself authenticated as user "supervisor", with null key and session
 * identifiers.
 */
using DRATAVEL.Security;

namespace DRATAVEL.Network
{
	// this is just a place holder:
	internal class SupervisorAuthorizationTicket : IAuthorizationTicket
	{
		public bool IsAuthenticated => true;
		public string KeyIdentifier => null;
		public string SessionIdentifier => null;
		public string UserName => "supervisor";
		public string AuthenticationMethod => "SupervisorTicket";
	}
}
