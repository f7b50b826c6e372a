/*
 * Describes a pull: the entity, the time window bounds and the destination, all unset by default.
 */
using System;

namespace DRATAVEL.Data
{
	public class PullParameters
	{
		public string Entity = null;
		public DateTime NotBefore = default;
		public DateTime NotAfter = default;
		public string Destination = null;

		public PullParameters() { }
	}
}
