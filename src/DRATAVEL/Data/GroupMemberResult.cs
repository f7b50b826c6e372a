/*
 * Pairs a member name with a group URI.
 */
namespace DRATAVEL.Data
{
	public class GroupMemberResult
	{
		public string MemberName;
		public string GroupURI;

		public GroupMemberResult() { }
	}
}
