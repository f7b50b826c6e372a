/*
 * Wraps the replication read result of a pull, null by default.
 */
using DRATAVEL.Replication;

namespace DRATAVEL.Data
{
	public class PullResult
	{
		public ReplicationReadResult ReadResult = null;

		public PullResult() { }
	}
}
