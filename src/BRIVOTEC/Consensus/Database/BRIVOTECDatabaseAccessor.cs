/*
 * Maps consensus storage operations onto stored procedures. Most operations open a command
 * context, add named parameters, trace the call and read rows whose first column is a
 * RecordIdentifier that tells what the remaining columns hold. Master lists travel as
 * MasterListSerializer bytes, and keys come back as 32 raw bytes or as text that
 * ConsensusKeyFactory turns into keys. Attachments are written with one procedure call per item,
 * either while capturing a master list or on their own. LoadNode, LoadMasterList and ReadRefresh
 * reject unexpected record identifiers with InvalidOperationException.
 */
namespace BRIVOTEC.Consensus.Database
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Data.SqlClient;

	using Common;
	using Common.Data;

	using DRATAVEL.Data;
	using DRATAVEL.Security;
	using DRATAVEL.SQL;

	using BRIVOTEC.Consensus.Data;
	using BRIVOTEC.Consensus.Data.Persistent;
	using BRIVOTEC.Consensus.Factory;
	using BRIVOTEC.Consensus.Exceptions;
	using BRIVOTEC.Consensus.Serialization;
	using BRIVOTEC.Diagnostics;
	using BRIVOTEC.Network;
	using BRIVOTEC.Security;

	using DRATAVEL.Serialization;

	internal class BRIVOTECDatabaseAccessor
	: DRATAVEL.SQL.DRATAVELDatabaseAccessor, BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA, DRATAVEL.IDRATAVELDA
	{
		public String ConnectionString { get; set; }
		public String Tag { get; set; }

		public BRIVOTECDatabaseAccessor(Func<IDbConnection> factory, IAuthorizationTicket ticket)
			: base(factory, ticket, null)
		{
		}

		protected virtual bool Verbose
		{
			get { return false; }
		}

		protected virtual bool ShowSP
		{
			// SQL tracing is on when ShowSQL is set or when class tracing is enabled for
			// BRIVOTECDatabaseSQLTraceFlag.
			get { return ShowSQL || ClassTrace.IsTraceEnabled(typeof(BRIVOTECDatabaseSQLTraceFlag)); }
		}

		public override string ToString()
		{
			return GetType().Name + (Tag == null ? null : "(" + Tag + ")");
		}

		protected void TraceProcedureCall(DbCommandContext db, bool always= false)
		{
			// Logs the procedure name and the context's debug text when always is true or ShowSP
			// is on. Attachment capture forces it on.
			Trace(always || ShowSP, "M4077-05: CUBE procedure [" + db.Command.CommandText + "] ...", db.ToDebugString());
		}

		public virtual ISqlSchemaHost GetSchemaHost()
		{
			return null;
		}

		/// <summary>
		/// Opens the node through CUBE_P_NodeOpen and takes the node id from the first row, but
		/// only when that row's identifier is NetworkNodeRecord.
		/// </summary>
		public int OpenNode(NetworkAddress address, string networkname, string keyid, byte[] publickeyencoded, string contingent= null)
		{
			RecordIdentifier rid;
			int nodeid= 0;

			using(DbCommandContext db = CreateProcedureCall("CUBE_P_NodeOpen"))
			{
				//	Set up input arguments.
				db.AddParameter("Contingent", contingent);
				db.AddParameter("NetworkName", networkname);
				db.AddParameter("PublicKeyEncoded", publickeyencoded);
				db.AddParameter("KeyIdentifier", keyid);
				db.AddParameter("LNA", address.BAddress);

				TraceProcedureCall(db);

				using(var reader= db.Command.ExecuteReader())
				{
					if (reader.Read())
					{
						rid	= (RecordIdentifier)reader.GetInt32(0);

						if (rid == RecordIdentifier.NetworkNodeRecord)
						{
							nodeid	= reader.GetInt32(1);
						}
					}
				}
			}

			// No row, a different identifier or a returned id of zero all leave nodeid at 0, which
			// ends in ArgumentException.
			if (nodeid == 0)
			{
				throw new ArgumentException("E4057-12: open node unsuccessful.");
			}

			return nodeid;
		}

		/// <summary>
		/// Walks every result set of CUBE_P_NodeLoad. Each key row is parsed and handed to
		/// registerkey as soon as it is read, and the last-master-list row sets LastRTS. Any other
		/// identifier aborts with InvalidOperationException, possibly after some keys were already
		/// registered.
		/// </summary>
		public ConsensusNodeSetupData LoadNode(NetworkAddress affected, Action<ConsensusKeySetupData> registerkey)
		{
			RecordIdentifier rid;
			ConsensusNodeSetupData namred;
			ConsensusKeySetupData keyred;

			namred	= new ConsensusNodeSetupData();

			using(DbCommandContext db= CreateProcedureCall("CUBE_P_NodeLoad"))
			{
				TraceProcedureCall(db);

				db.AddParameter("LNA", affected.BAddress);

				using(var reader= db.Command.ExecuteReader())
				{
					do
					{
						while (reader.Read())
						{
							rid	= (RecordIdentifier)reader.GetInt32(0);

							switch (rid)
							{
							case RecordIdentifier.ConsensusKeyRecord:	keyred	= ReadConsensusKeyRecord(reader);
												registerkey(keyred);
												break;

							// The stored value is relabelled as Utc without shifting its ticks.
							case RecordIdentifier.LastMasterListRecord:	namred.LastRTS	= new DateTime(reader.GetDateTime(1).Ticks, DateTimeKind.Utc);
												break;

							default:	throw new InvalidOperationException("E3957-05: database record [" + rid.ToString() + "] was not accepted.");
							}
						}
					}
					while (reader.NextResult());
				}
			}

			return namred;
		}

		/// <summary>
		/// Deserializes each MasterListRecord row from CUBE_P_MasterLoad and passes the lists to
		/// registerml in row order. Only the first result set is read.
		/// </summary>
		public void LoadMasterList(NetworkAddress activemember, ConsensusKey key, Action<MasterList> registerml)
		{
			RecordIdentifier rid;
			MasterListSerializer serializer;
			MasterList masterlist;
			byte[] bytes;

			using(DbCommandContext db= CreateProcedureCall("CUBE_P_MasterLoad"))
			{
				db.AddParameter("ActiveMember", activemember.SAddress);
				db.AddParameter("ConsensusKey", key.Bytes);

				TraceProcedureCall(db);
			
				using(var reader= db.Command.ExecuteReader())
				{
					while (reader.Read())
					{
						rid	= (RecordIdentifier)reader.GetInt32(0);

						if (RecordIdentifier.MasterListRecord == rid)
						{
							// The whole encoded list is read as stored
							// before it is deserialized.
							bytes	= (byte[])reader.GetValue(1);

							serializer	= new MasterListSerializer();
							masterlist	= serializer.Deserialize(bytes);
							
							registerml(masterlist);
						}
						else
						{
							throw new InvalidOperationException("E3957-04: database record [" + rid.ToString() + "] not accepted.");
						}
					}
				}
			}
		}

		/// <summary>
		/// Stores a serialized master list with its SHA-256 digest, member parameters and the
		/// members dropped since the previous list. It then reads back the new record id and
		/// captures the list's attachments against that id on the same command context.
		/// </summary>
		public void CaptureMasterList(NetworkAddress activemember, MasterList masterlist)
		{
			try
			{
				int npos, mlid = 0;
				MasterListSerializer serializer;
				byte[] encoded;
				DateTime ts;
				RecordIdentifier rid;
				ConsensusKey key;

				serializer= new MasterListSerializer();
				encoded= serializer.Serialize(masterlist);
				ts= TimestampFactory.GetNextTimestamp();
				key	= masterlist.ConsensusKey;

				using(var db= CreateProcedureCall("CUBE_P_MasterCapture"))
				{
					TraceProcedureCall(db);

					db.AddParameter("ActiveMember", activemember.BAddress);
					db.AddParameter("CaptureTimestamp", ts);
					db.AddParameter("ActiveDisposition", masterlist.IndexOf(activemember));
					db.AddParameter("ConsensusKey", key.Bytes);
					db.AddParameter("DigestedText", key.SKey);
					db.AddParameter("Sequence", masterlist.Sequence);
					db.AddParameter("MasterTimestamp", masterlist.Timestamp);
					db.AddParameter("ContentDigest", encoded.ToSHA256());
					db.AddParameter("ContentEncoded", encoded);
					db.AddParameter("NumberOfAttachments", masterlist.Attachments?.Length ?? 0);

					// Members are sent both as one semicolon-joined list and as numbered
					// parameters, so three members give Member0 to Member2.
					db.AddParameter("SAddressList", String.Join(";", masterlist.Members.Select(e => e.SAddress)));

					for (int i= 0; i < masterlist.Members.Length; i++)
					{
						db.AddParameter("Member" + i.ToString(), masterlist.Members[i].SAddress);
					}

					MasterList prev= masterlist.Previous;

					if (prev != null)
					{
						npos= 0;

						// Each previous member missing from the new list becomes a Looser
						// parameter numbered only over dropped members: if A,B,C becomes A,C, then
						// B is Looser0.
						foreach (NetworkAddress addr in prev.Members)
						{
							if (!masterlist.Members.Contains(addr))
							{
								db.AddParameter("Looser" + npos.ToString(), addr.SAddress);

								npos++;
							}
						}
					}

					using(var queryreader= db.Command.ExecuteReader())
					{
						while (queryreader.Read())
						{
							rid	= (RecordIdentifier)queryreader.GetInt32(0);

							// Rows other than MasterCaptureRecord are skipped, and without such a
							// row mlid stays 0.
							switch (rid)
							{
							case RecordIdentifier.MasterCaptureRecord:	mlid	= queryreader.GetInt32(1);
												break;
							}
						}
					}

					if ((masterlist.Attachments?.Length ?? 0) > 0)
					{
						// Passing mlid links each attachment to the captured list; if mlid stayed
						// 0, they would be stored as kind 2 like standalone ones.
						CaptureAttachments(db, activemember, mlid, masterlist.Timestamp, key, masterlist.Attachments);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, including one from serialization, is logged and rethrown as
				// DatabaseAccessorException naming this method.
				throw ConvertException(ex, "CaptureMasterList");
			}
		}

		/// <summary>
		/// Captures standalone attachments with mlid 0, so they get kind 2, and gathers the results
		/// of every per-item call in order.
		/// </summary>
		public IEnumerable<AttachResult> CaptureAttachments(NetworkAddress affected, ConsensusKey key, DateTime mts, IEnumerable<AttachParameters> attachments)
		{
			IEnumerable<AttachResult> result;

			using(var db = CreateCommand())
			{
				result	= CaptureAttachments(db, affected, 0, mts, key, attachments.ToArray());
			}

			return result;
		}

		/// <summary>
		/// Asks CUBE_P_NodeSynchronize for keys relative to afterts, collecting the key of each
		/// SynchronizationRecord row and ignoring other rows.
		/// </summary>
		public SynchronizationData Synchronize(NetworkAddress activemember, NetworkAddress requestingmember, DateTime afterts)
		{
			var names	= new List<ConsensusKey>();
			RecordIdentifier rid;
			// A default afterts is replaced by a fixed starting date, so the procedure always gets
			// a concrete bound.
			DateTime ts = afterts == default(DateTime) ? DateTime.Parse("2011-11-01") : afterts;
			DateTime lastnameddatapiece	= ts;

			using(var db = CreateProcedureCall("CUBE_P_NodeSynchronize"))
			{
				db.AddParameter("ActiveMember", activemember.SAddress);
				db.AddParameter("RequestingMember", requestingmember.SAddress);
				db.AddParameter("LastMasterListTimestamp", ts);

				TraceProcedureCall(db);
			
				using(var reader = db.Command.ExecuteReader())
				{
					while (reader.Read())
					{
						rid = (RecordIdentifier)reader.GetInt32(0);

						if (rid == RecordIdentifier.SynchronizationRecord)
						{
							names.Add(GetConsensusKey(reader, 1));

							// LastTimestamp is the maximum of the start and every row's time, as
							// Utc. Rows at 10:00 and 09:00 after a start of 08:00 give 10:00, and
							// with no rows the start is returned unchanged.
							lastnameddatapiece	= new DateTime(Math.Max(lastnameddatapiece.Ticks, reader.GetDateTime(2).Ticks), DateTimeKind.Utc);
						}
					}
				}
			}

			return new SynchronizationData()
			{
				LostConsensusKeys	= names.ToArray(),
				LastTimestamp		= lastnameddatapiece
			};
		}

		/// <summary>
		/// Calls CUBE_P_MasterLoose for the member and key with a unique capture time and reads no
		/// result.
		/// </summary>
		public void LooseMasterList(NetworkAddress affected, ConsensusKey key)
		{
			DateTime ts	= UniqueTimeSource.GetUniqueTime();

			using(DbCommandContext db= CreateProcedureCall("CUBE_P_MasterLoose"))
			{
				db.AddParameter("ActiveMember", affected.BAddress);
				db.AddParameter("ConsensusKey", key.Bytes);
				db.AddParameter("CaptureTS", ts);

				TraceProcedureCall(db);

				db.Command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Collects keys from RefreshRecord rows across all result sets into a hash set, asking the
		/// procedure for at most 1 result.
		/// </summary>
		public RefreshData ReadRefresh(NetworkAddress affected)
		{
			RecordIdentifier rid;
			HashSet<ConsensusKey> hs= new HashSet<ConsensusKey>();
			DateTime timestamp= UniqueTimeSource.GetUniqueTime();

			using(DbCommandContext db = CreateProcedureCall("CUBE_P_MasterRefresh"))
			{
				db.AddParameter("Affected", affected.SAddress);
				db.AddParameter("CallTimestamp", timestamp);
				db.AddParameter("MaximumNumberOfResults", 1);

				TraceProcedureCall(db);

				using(var reader = db.Command.ExecuteReader())
				{
					do
					{
						while (reader.Read())
						{
							rid = (RecordIdentifier)reader.GetInt32(0);

							switch (rid)
							{
							case RecordIdentifier.RefreshRecord:	hs.Add(GetConsensusKey(reader, 1));
												// The continue skips the throw below, so only
												// RefreshRecord rows get past it.
												continue;
							}

							throw new InvalidOperationException("E3960-05: record " + rid.ToString() + " was not accepted.");
						}
					}
					while (reader.NextResult());
				}
			}

			return new RefreshData
			{
				Keys = hs.ToArray()
			};
		}

		/// <summary>
		/// Reads attachments through CUBE_P_AttachmentRead within the After and Before window and
		/// keeps only the rows that ReadRecords turns into AttachResult.
		/// </summary>
		public IEnumerable<AttachResult> ReadAttachments(NetworkAddress affected, ConsensusKey key, QueryParameters parameters)
		{
			List<AttachResult> rs;
			DateTime timestamp= UniqueTimeSource.GetUniqueTime();

			try
			{
				// A Fetch of zero or less falls back to 7.
				int fetch= parameters.Fetch <= 0 ? 7 : parameters.Fetch;

				using(DbCommandContext db = CreateProcedureCall("CUBE_P_AttachmentRead"))
				{
					db.AddParameter("UserName", "consensus");
					db.AddDateTimeParameter("Timestamp", timestamp);
					db.AddParameter("ActiveMember", affected.SAddress);
					db.AddParameter("ConsensusKey", key.Bytes);
					db.AddParameter("ConsensusKey20", DigestFormatter.To20String(key.Bytes));
					db.AddDateTimeParameter("NotBefore", parameters.After);
					db.AddDateTimeParameter("NotAfter", parameters.Before);
					db.AddParameter("Fetch", fetch);
					db.AddParameter("ContentType", parameters.ContentType);
					db.AddParameter("Direction", (int)parameters.Direction);
	
					TraceProcedureCall(db);

					// ToList drains the reader now; a lazy sequence would outlive the disposed
					// command.
					rs	= ReadRecords(db).OfType<AttachResult>().ToList();
				}
			}
			catch (Exception ex)
			{
				throw ConvertException(ex, "ReadAttachments");
			}

			return rs;
		}

		/// <summary>
		/// Returns the first ConsensusReplicationStatus row for the key as an anchor entity, or an
		/// empty status when none comes back.
		/// </summary>
		public ConsensusReplicationStatus ReplicationStatus(byte[] consensuskey)
		{
			ConsensusReplicationStatus	rs;

			using(var db = OpenDatabase())
			{
				db.PrepareProcedure("CUBE_P_ReplicationStatus");

				db.AddParameter("EntityKind", "anchor");
				db.AddParameter("EntityKey", consensuskey);
	
				TraceProcedureCall(db);

				rs	= ReadRecords(db).OfType<ConsensusReplicationStatus>().FirstOrDefault() ?? new ConsensusReplicationStatus();
			}

			return rs;
		}

		/// <summary>
		/// Prefers the text key in column 2, and uses the first 32 bytes of column 1 only when that
		/// text is NULL. Columns 3 and 4 give the master timestamp, as Utc, and the disposition.
		/// </summary>
		private ConsensusKeySetupData ReadConsensusKeyRecord(IDataReader reader)
		{
			ConsensusKeySetupData data	= new ConsensusKeySetupData();

			if (!reader.IsDBNull(2))
			{
				data.Key	= ConsensusKeyFactory.FromText(reader.GetString(2));
			}
			else
			{
				byte[] keybytes = new byte[32];
				reader.GetBytes(1, 0, keybytes, 0, keybytes.Length);

				data.Key = ConsensusKeyFactory.FromBytes(keybytes);
			}

			data.MasterTS	= ReadDateTime(reader, 3);
			data.Disposition= reader.GetInt32(4);

			return data;
		}

		/// <summary>
		/// Maps columns 1 to 7 in order: Utc timestamp, position, content type, optional index,
		/// binary content, sequence and a 32-byte digest.
		/// </summary>
		private AttachmentInformation ReadAttachmentRecord(IDataReader reader)
		{
			AttachmentInformation ai= new AttachmentInformation();

			ai.MasterTimestamp= ReadDateTime(reader, 1);
			ai.Position	= reader.GetInt32(2);
			ai.ContentType	= reader.GetString(3);
			ai.Index	= reader.IsDBNull(4) ? null : reader.GetString(4);
			ai.Content	= reader.ReadBinary(5, false);
			ai.MasterSequence	= reader.GetInt64(6);
			ai.AttachmentDigest	= new byte[32];
			reader.GetBytes(7, 0L, ai.AttachmentDigest, 0, ai.AttachmentDigest.Length);

			return ai;
		}

		/// <summary>
		/// Relabels the value as Utc without converting it, so a stored 10:00 stays 10:00.
		/// </summary>
		private DateTime ReadDateTime(IDataReader reader, int colindex)
		{
			var ts= reader.GetDateTime(colindex);
			ts= new DateTime(ts.Ticks, DateTimeKind.Utc);
			return ts;
		}

		/// <summary>
		/// Each call wraps a new GetConnection result in its own command context, which the caller
		/// disposes.
		/// </summary>
		protected DbCommandContext CreateCommand()
		{
			return new DbCommandContext(GetConnection(), true);
		}

		protected DbCommandContext CreateProcedureCall(string procname)
		{
			var db= CreateCommand();
			db.PrepareProcedure(procname);
			return db;
		}

		/// <summary>
		/// Copies up to 32 bytes of the column into the buffer; a shorter value leaves the
		/// remaining buffer bytes at zero.
		/// </summary>
		private ConsensusKey GetConsensusKey(IDataReader reader, int colid)
		{
			var keybytes= new byte[32];
			reader.GetBytes(colid, 0, keybytes, 0, keybytes.Length);
			var consensuskey= ConsensusKeyFactory.FromBytes(keybytes);
			return consensuskey;
		}

		/// <summary>
		/// The digest depends on the key bytes, content key, type and index, so changing any one of
		/// them changes the result.
		/// </summary>
		private byte[] ComputeAttachmentDigest(ConsensusKey key, AttachParameters radical)
		{
			return AttachmentSerializer.ComputeAttachmentKey(key.Bytes, radical.ContentKey, radical.ContentType, radical.Index);
		}


		/// <summary>
		/// Reuses one command: parameters are created once, then for each item only their values
		/// change and the procedure runs again, so results follow array order.
		/// </summary>
		private IEnumerable<AttachResult> CaptureAttachments(DbCommandContext db, NetworkAddress affected, int mlid, DateTime masterts, ConsensusKey key, AttachParameters[] attachments)
		{
			var radicals = new List<AttachResult>();

			db.PrepareProcedure("CUBE_P_AttachmentCapture");
			db.AddParameter("UserName", "consensus");

			// AttachmentKind is 1 when a master list id is given and 2 otherwise.
			IDbDataParameter
			ts	= db.AddDateTimeParameter("Timestamp"),
			mlpar	= db.AddParameter("MLID", mlid),
			affpar	= db.AddParameter("Affected", affected.BAddress),
			mts	= db.AddParameter("MasterTimestamp", masterts),
			scope	= db.AddParameter("AttachmentKind", mlid != 0 ? 1 : 2),
			kpar	= db.AddParameter("ConsensusKey", key.Bytes),
			posp	= db.AddParameter("Position"),
			cty	= db.AddParameter("ContentType"),
			inp	= db.AddParameter("Index"),
			attkey	= db.AddParameter("AttachmentKey"),
			cp	= db.AddParameter("Content"),
			ckey	= db.AddParameter("ContentKey");

			for (int i = 0; i < attachments.Length; i++)
			{
				var radical	= attachments[i];
				var attkeybytes = ComputeAttachmentDigest(key, radical);

				posp.Value	= i;
				cty.Value	= radical.ContentType;
				// A null index is sent as DBNull so that the parameter still carries a value.
				inp.Value	= (object)radical.Index ?? DBNull.Value;
				cp.Value	= radical.Content;
				attkey.Value= attkeybytes;
				ts.Value	= UniqueTimeSource.GetUniqueTime();
				ckey.Value	= radical.ContentKey;

				TraceProcedureCall(db, true);

				radicals.AddRange(ReadRecords(db).OfType<AttachResult>());
			}

			return radicals;
		}

		/// <summary>
		/// Logs a warning with the original exception and returns the wrapper instead of throwing
		/// it, so callers write throw ConvertException(...).
		/// </summary>
		private Exception ConvertException(Exception ex, string methodname)
		{
			Warning(true, "W4069-14: method [" + methodname + "] failed: " + ex.Message, ex);
			Exception pex = new DatabaseAccessorException("W4069-14: database method [" + methodname + "] failed.", ex);
			return pex;
		}


		/// <summary>
		/// Values of the first result column, telling each row's layout.
		/// </summary>
		protected enum RecordIdentifier
		{
			ConsensusKeyRecord = 1,
			LastMasterListRecord = 2,
			MasterListRecord = 3,
			SynchronizationRecord = 4,
			RefreshRecord = 5,
			MasterCaptureRecord = 6,
			AttachmentRecord = 7,
			NetworkNodeRecord = 8,
			AttachResult = 101
		}
	}
}
