using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Numerics;

using Common;

using DRATAVEL;
using DRATAVEL.Data;

namespace DORLERIA.Drivers.CUBE.Locking
{
	/// <summary>
	/// Checks whether the lock identified by the parent request's token is currently held on the
	/// parent's anchor.
	/// </summary>
	internal class DistributedLockQuery
	{
		public DistributedLockRequest Parent { get; }
		public ICUBE4365Client Client => Parent.Client;

		public DistributedLockQuery(DistributedLockRequest parent)
		{
			this.Parent = parent;
		}

		public override string ToString() => GetType().Name;

		/// <summary>
		///   Write a debug trace record to the verbose debug log.
		/// </summary>
		/// <param name="condition">Tic to make the record.</param>
		/// <param name="message">The text to post to the log.</param>
		/// <param name="data">Items to quick-dump at the end of the message.</param>
		[Conditional("VERBOSE")]
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		private QueryRequest BuildQueryRequest()
		{
			// Lock records are read oldest first in small pages; the loop moves After forward to
			// page through them.
			return new QueryRequest(Parent.AnchorKey, false).WithParameters
			(
				new QueryParameters
				{
					ContentType = Parent.LockContentType,
					Direction = QueryDirection.Forward,
					Fetch = 12 // a useful arbitrary low number
				}
			);
		}

		/// <summary>
		/// Only a non-exclusive request can share with another holder, and only when that holder's
		/// index is "S".
		/// </summary>
		private bool IsCompatibleMode(string index) => !Parent.Exclusive && index == "S";
		private bool IsEqualToken(byte[] key) => ByteArrayComparer.CompareS(key, Parent.Token) == 0;

		/// <summary>
		/// The lock is held when this token's record is reached before any live, incompatible
		/// record; expired records are skipped.
		/// </summary>
		public async Task<bool> IsLockHeld()
		{
			DateTime after = default(DateTime);
			bool incompatible = false;
			// One reference time for the whole scan, so records cannot change expiry between
			// pages.
			DateTime now = DateTime.UtcNow;
			bool granted = false;
			int index = 0;
			bool received = true;

			QueryRequest query = BuildQueryRequest();

			do
			{
				query.Parameters.After = after;
				QueryResponse response = await Client.Query(query);
				// An empty page ends the loop with the lock not granted.
				received = false;

				foreach (AttachResult ares in response.Attachments)
				{
					received = true;
					// Moves the paging cursor forward; if a whole page shares one insert time, the
					// next page may repeat records.
					after = ares.InsertTime;
					if (ares.InsertTime.AddSeconds(Parent.MaximumLockLifeTime) < now)
					{
						// this lock has expired, ignore
					}
					else if (IsEqualToken(ares.ContentKey))
					{
						granted = true;
						break;
					}
					else if (IsCompatibleMode(ares.ContentIndex))
					{
						// A live shared holder ahead of this token does not block it.
						index++; // next lock attempt
					}
					else
					{
						// A live conflicting holder ahead of this token means the lock is not
						// held.
						incompatible = true;
						break;
					}
				}
			}
			while (!(granted | incompatible) && received);

			return granted;
		}
	}
}
