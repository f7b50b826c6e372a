/*
 * Lists a user's name, group URIs and permission levels.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class PermissionUserInfo
	{
		public string UserName;
		public List<string> GroupURIs;
		public List<PermissionLevel> Permissions;

		public PermissionUserInfo()
		{ }
	}
}
