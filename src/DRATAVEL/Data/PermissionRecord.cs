/*
 * Wraps a single permission level.
 */
namespace DRATAVEL.Data
{
	public class PermissionRecord
	{
		public PermissionLevel Permission;

		public PermissionRecord()
		{ }
	}
}
