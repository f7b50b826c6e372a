/*
 * Links a content key to a container, by container ID and URI, with the time it was inserted.
 */
using System;

namespace DRATAVEL.Data
{
	public class ContentBinding
	{
		public byte[] ContentKey;
		public int ContainerID;
		public string ContainerURI;
		public DateTime InsertedTime;

		public ContentBinding()
		{ }
	}
}
