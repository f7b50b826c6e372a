/*
 * Pulls records for the master list's consensus key from the master list's first member, in
 * rounds. On entering Working it reads the local replication status for that key to get LastRTS,
 * then requests records between LastRTS and the context's LMM, passing the last RID. Each response
 * is parsed on a worker task. A non-empty batch is written through the replication writer, counted
 * into Result and followed by another request carrying the new RID. An empty batch queues a
 * CompleteEvent, and any exception queues an ErrorEvent.
 */
using Common;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Replication;
using Serialization.OBTANOR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static BRIVOTEC.Consensus.Serialization.ReplicationFrameSerializer;

namespace BRIVOTEC.Consensus.Replication
{
	class PullReplicationObserver : ConsensusReplicationObserver
	{
		/// <summary>
		/// First throws if the master list has no members.
		/// </summary>
		protected NetworkAddress MasterAddress => this.Context.MasterList.Members.First();

		/// <summary>
		/// Set once when Working begins, so every request in the run has the same lower time bound;
		/// only the RID changes between requests.
		/// </summary>
		protected DateTime LastRTS { get; private set; }

		public PullReplicationObserver(IReplicationContext context)
			: base(context)
		{ }

		public override string ToString() => $"CR-PULL({this.Context.MasterList.ConsensusKey.To7String()})";

		protected override void OnEnterWorking()
		{
			var status = this.Context.Database.ReplicationStatus(this.Context.MasterList.ConsensusKey.Bytes);
			this.LastRTS = status.LastModified;
			this.SendRequest();
		}

		protected override void OnReceiveResponse(RelayMessage response)
		{
			// The body is read off the event thread, and the state machine only sees a
			// CompleteEvent queued later. A throw in this task is traced and fails the procedure.
			Task.Factory.StartNew(() =>
			{
				try
				{
					ReceiveResponseBody(response);
				}
				catch (Exception ex)
				{
					this.Trace(this.Verbose, "CUBE replication PULL procedure failed.",
						Common.ObjectDebugFormatter.ToDebugString(ex));
					this.QueueEvent(new ErrorEvent(ex));
				}
			});
		}


		void SendRequest()
		{
			var request = this.CreateRequest();
			this.SendRequest(request);
		}

		RelayMessage CreateRequest()
		{
			var request = ReplicationService.CreateReplicationRequest(this.Context.LocalAddress, this.MasterAddress);
			var crp = new ConsensusReplicationParameters
			{
				Action = (int)RequestAction.Pull,
				ConsensusKey = this.Context.MasterList.ConsensusKey.Bytes,
				RTSAfter = this.LastRTS,
				RTSBefore = this.Context.LMM,
				RID = this.LastRID,
			};

			// dT is the span in seconds between the two time bounds; bounds 2.5 seconds apart log
			// as 2.5000000s.
			this.Trace(this.Verbose, "M4756-07: CUBE replication PULL [" + crp.RID
				+ "] (dT: " + (crp.RTSBefore - crp.RTSAfter).TotalSeconds.ToString("0.0000000") + "s) request ...",
				Common.ObjectDebugFormatter.ToDebugString(crp));

			// The parameters must be in the body and flushed before the request is returned for
			// sending.
			SerializeParameters(crp, request.Body);
			request.Body.Flush();
			return request;
		}

		void ReceiveResponseBody(RelayMessage message)
		{
			var crr = DeserializeResult(message.Body);

			this.Trace(this.Verbose, "M4755-17: CUBE replication PULL [" + crr.RID
				+ "] receiving " + crr.NumberOfRecords + " record(s)  ...", 
				Common.ObjectDebugFormatter.ToDebugString(crr));


			// The next request carries this RID.
			this.LastRID = crr.RID; //(latest)
			this.Result.RID = crr.RID;

			// A batch of zero records marks the end of the run.
			if (crr.NumberOfRecords > 0) //(not empty)
			{
				var readResult = this.DeserializeFromStream(message.Body, crr.NumberOfRecords);

				var writeParam = new ReplicationWriteParameters();
				writeParam.Records = readResult.Records;
				// The records are stored locally through the replication service's writer before
				// the next round is requested.
				this.Context.Replication.GetReplicationWriter().Write(writeParam);

				this.Result.NumberOfRecords += readResult.Records.Count;

				// The run ends only when the master returns a batch with zero records.
				this.SendRequest(); //request again
			}
			else //(empty)
			{
				this.Trace(this.Verbose, "M4755-02: CUBE replication PULL procedure completed.", 
					Common.ObjectDebugFormatter.ToDebugString(this.Result));
				this.QueueEvent(new CompleteEvent());
			}
		}

		ReplicationReadResult DeserializeFromStream(RelayStream body, int count)
		{
			var result = new ReplicationReadResult();
			result.Records = new List<ReplicationRecord>();

			// The post-decrement runs the loop exactly count times: a count of 3 reads three
			// records, and a count of zero or less reads none.
			while (0 < count--)
			{
				var record = ReplicationService.Serializer.DeserializeFromStream<ReplicationRecord>(body);
				result.Records.Add(record);
			}

			return result;
		}
	}
}
