/*
 * Reports a repository's location, owner and list of services.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class RepositoryStatus
	{
		public string Location;
		public string Owner;
		public List<string> Services;

		public RepositoryStatus()
		{ }
	}
}
