/*
 * Describes a session: the user, general access privilege, session identifier, asserted and active
 * quota, BSUsed and BSPurchased amounts, and authentication method.
 */
namespace DRATAVEL.Data
{
	public class SessionStatus
	{
		public string UserName;
		public AccessPrivilege GeneralAccess;
		public string SessionIdentifier;
		public long AssertedQuota;
		public long ActiveQuota;
		public decimal BSUsed;
		public decimal BSPurchased;
		public string AuthenticationMethod;

		public SessionStatus()
		{ }
	}
}
