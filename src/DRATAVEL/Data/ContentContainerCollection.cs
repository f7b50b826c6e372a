/*
 * Wraps a list of container status records, which stays null until assigned.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class ContentContainerCollection
	{
		public List<ContentContainerStatus> Containers = null;

		public ContentContainerCollection()
		{ }
	}
}
