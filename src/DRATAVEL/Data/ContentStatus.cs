/*
 * Describes one stored content item: its ID, key and length, whether content is present, a local
 * state code, and its container bindings and retentions.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class ContentStatus
	{
		public int ContentID;
		public byte[] ContentKey;
		public long ContentLength;
		public bool HasContent;
		public int LocalState;
		public List<ContentBinding> Bindings;
		public List<RetentionStatus> Retentions;

		public ContentStatus()
		{ }
	}
}
