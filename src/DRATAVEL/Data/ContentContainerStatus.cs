/*
 * Describes a content container: its kind, URI, local path, and creation and modification times.
 */
using System;

namespace DRATAVEL.Data
{
	public class ContentContainerStatus
	{
		public ContentContainerKind Kind;
		public string ContainerURI;
		public string LocalPath;
		public DateTime CreatedTime;
		public DateTime ModifiedTime;

		public ContentContainerStatus()
		{ }
	}
}
