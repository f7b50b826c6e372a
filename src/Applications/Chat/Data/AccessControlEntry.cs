using System.Collections.Generic;

namespace Applications.Chat.Data
{
	/// <summary> Container record with identifier name and Permission. </summary>
	public class AccessControlEntry
	{
		/// <summary> Name of the user. </summary>
		public string UserName;
		/// <summary> Describes the access to be given a participant. </summary>
		public string Permission;
		/// <summary> Describes the actions. </summary>
		public List<object> Actions;
		/// <summary> Describes allow/deny to a service. </summary>
		public string Status;

		/// <summary> Creates and initializes a new  instance of AccessControlEntry. </summary>
		public AccessControlEntry()
		{
		}

		/// <summary> Creates and initializes a new  instance of AccessControlEntry. </summary>
		public AccessControlEntry( AccessControlEntry entry )
		{
			// Actions and Status are not copied and stay null in the copy.
			UserName = entry.UserName;
			Permission = entry.Permission;
		}

		/// <summary>
		/// Builds an entry with only a user name and permission; Actions and Status stay null.
		/// </summary>
		public AccessControlEntry( string username, string permission )
		{
			UserName = username;
			Permission = permission;
		}
	}
}
