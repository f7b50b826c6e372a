/*
 * Wraps a list of AttachResult items, which stays null until assigned.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
	public class AttachResultCollection
	{
		public List<AttachResult> Items = null;

		public AttachResultCollection()
		{ }
	}
}
