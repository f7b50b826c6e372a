/*
 * Holds a batch of content status records together with a LastKey integer.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class ContentStatusCollection
	{
		public List<ContentStatus> Contents;
		public int LastKey;

		public ContentStatusCollection()
		{ }
	}
}
