/*
 * Pushes anchor records for the consensus key to a single secondary node, at most one record per
 * request. Continue compares LastModified, which starts at the secondary's reported time, with the
 * context's LMA. While LastModified is older, SendChunk reads the next record after LastModified
 * and LastRID on a worker task, writes the parameters and the record into the request body, and
 * advances LastModified and LastRID to the values from that read. Each OK response from the
 * secondary calls Continue again, and the run completes once LastModified reaches LMA or no record
 * is found. A non-OK status throws from Check, and an exception in the read task queues an
 * ErrorEvent.
 */
using Common;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Replication;
using System;
using System.Threading.Tasks;
using static BRIVOTEC.Consensus.Serialization.ReplicationFrameSerializer;

namespace BRIVOTEC.Consensus.Replication
{
	class PushReplicationObserver : ConsensusReplicationObserver
	{
		#region Members

		NetworkAddress Secondary { get; }

		DateTime LastModifiedSecondary { get; }

		DateTime LastModified { get; set; }

		/// <summary>
		/// Upper time bound of the push, taken from the value the context captured.
		/// </summary>
		DateTime LastModifiedSource => this.Context.LMA;

		#endregion

		public PushReplicationObserver(IReplicationContext context, NetworkAddress secondary, DateTime lms)
			: base(context)
		{
			this.Secondary = secondary;
			this.LastModifiedSecondary = lms;
			// Starts at the secondary's time and advances with each record pushed.
			this.LastModified = lms;
		}

		protected override void OnEnterWorking() => Continue();

		void Continue()
		{
			if (this.LastModified < this.LastModifiedSource)
			{
				this.SendChunk();
			}
			else
			{
				this.SetComplete();
			}
		}

		bool SendChunk()
		{
			var ckey = this.Context.MasterList.ConsensusKey.Bytes;
			var request = ReplicationService.CreateReplicationRequest(this.Context.LocalAddress, this.Secondary);
			var crp = new ConsensusReplicationParameters
			{
				Action = (int)RequestAction.Push,
				ConsensusKey = ckey,
				RTSAfter = this.LastModified,
				RTSBefore = this.Context.LMA,
				RID = this.LastRID,
			};

			this.Trace(this.Verbose, "M4757-02: CUBE replication PUSH observer after " + this.LastModified.ToString("O") + " request ...", 
				Common.ObjectDebugFormatter.ToDebugString(crp));

			Task.Factory.StartNew(() =>
			{
				var readParam = new ReplicationReadParameters();
				readParam.EntityKind = DRATAVEL.Replication.ReplicationEntityKind.Anchor;
				readParam.EntityKey = ckey;
				readParam.RTSAfter = crp.RTSAfter;
				readParam.RTSBefore = crp.RTSBefore;
				readParam.RID = this.LastRID;
				// Limits each request to a single record, so each record costs one round trip.
				readParam.MaxCount = 1;

				var result = this.Context.Replication.GetReplicationReader().ReplicationRead(readParam);

				// A null Records list counts as empty.
				if ((result.Records?.Count ?? 0) == 0)
				{
					Warning(true, "M4757-17: CUBE replication PUSH found no record(s).");
					this.SetComplete();
				}
				else
				{
					crp.NumberOfRecords = result.Records.Count;

					this.Trace(this.Verbose, "M4757-05: CUBE replication PUSH " + DigestFormatter.To7String(ckey) + " <==== (" + this.Secondary + ", " + result.Records.Count + ")",
						Common.ObjectDebugFormatter.ToDebugString(readParam),
						Common.ObjectDebugFormatter.ToDebugString(result));

					SerializeParameters(crp, request.Body);
					ReplicationService.SerializeToStream(request.Body, result);
					request.Body.Flush();

					// The trailer's LastRTS must move past LastModified, otherwise Continue would
					// request the same range again; a trailer that is equal or older is treated as
					// a sequence error.
					if (result.Trailer.LastRTS <= this.LastModified)
						throw new ApplicationException("E4757-16: replication sequence error.");

					this.LastModified = result.Trailer.LastRTS;
					this.LastRID = result.RID;
				}
			})
			.ContinueWith(t =>
			{
				// An exception here is logged and fails the procedure.
				if (t.Exception is var e && e != null)
				{
					this.Warning(true, "W4757-06: PUSH was not successful: ", e);
					this.QueueEvent(new ErrorEvent(e));
				}
			});

			SendRequest(request);
			return true;
		}

		protected override void OnReceiveResponse(RelayMessage response)
		{
			var crs = DeserializeResult(response.Body);

			this.Trace(this.Verbose, "M4757-19: CUBE replication PUSH " + this.Context.MasterList.ConsensusKey.To7String() + " ====> (" + Secondary + ", " + crs.NumberOfRecords + ")",
				Common.ObjectDebugFormatter.ToDebugString(crs));

			// Any status other than OK throws ApplicationException with the default check message.
			this.Check(crs.Status == (int)RequestStatus.OK);

			// Uses the LastModified set by the read task to choose between another chunk and
			// completion.
			this.Continue();
		}

		private void SetComplete()
		{
			this.Trace(this.Verbose, "M4755-11: CUBE replication PUSH procedure completed.", 
				ObjectDebugFormatter.ToDebugString(this.Result));
			QueueEvent(new CompleteEvent());
		}
	}
}
