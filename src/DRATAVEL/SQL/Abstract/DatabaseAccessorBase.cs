/*
 * Runs stored procedures over connections from a supplied factory and turns their rows into typed
 * record objects. Every result row carries a record-type code in column 0. ReadRecord switches on
 * that code and fills the matching object, either by fixed column ordinals or through
 * ReadTypedRecord's name-based mappings from column 1 on. ReadRecords drains every result set of a
 * command before returning, so an ErrorIndication row in any set raises a CubeDatabaseException
 * and no records reach the caller. The tracing helpers log a command when the SQL trace flag is
 * on, when the caller asks, or when an error occurred.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using Security.Context;

namespace DRATAVEL.SQL.Abstract
{
    /* =============================================================== */
    public abstract class DatabaseAccessorBase : IDatabaseConnectionSource
    /* =============================================================== */
    {
        /* 0. Initialization
        -------------------------------------------------------------- */
        //
        // initialise database accessor object
        //
        public DatabaseAccessorBase (Func<IDbConnection> factory)
        {
            // A null factory fails here at construction, not later at the first GetConnection or
            // OpenDatabase call.
            ConnectionFactory = factory ?? throw new ArgumentNullException (nameof (factory));
        }

        // connection factory
        private Func<IDbConnection> ConnectionFactory { get; }

        // 
        // return a new connection object
        //
        protected IDbConnection GetConnection () => ConnectionFactory ();

        //
        // get a new database context
        //
        protected DbCommandContext OpenDatabase () => new DbCommandContext (GetConnection (), true);

        // provide to derived class
        Func<IDbConnection> IDatabaseConnectionSource.ConnectionFactory => ConnectionFactory;

        // for showing type name 
        public override string ToString () => GetType ().Name;

        /* 0. Tracing and diagnostics
        -------------------------------------------------------------- */
        // check if sql can be shown
        protected virtual bool ShowSQL => ClassTrace.IsTraceEnabled (typeof (DRATAVELDatabaseSQLTraceFlag));

        // general trace
        protected void Trace (bool condition, string message, params object[] data)
        {
            // Delegates at debug severity. Because of the condition argument, trace calls can stay
            // in place: ReadRecord's Trace(false, …) never logs.
            if (condition)
                Trace (true, LogSeverity.debug, message, data);
        }

        // formatted trace
        protected void Trace (bool condition, LogSeverity severity, string message, params object[] data)
        {
            // The header left-pads the accessor's type name (ToString returns GetType().Name) to
            // 30 characters, so messages from different accessors line up in the log.
            if (condition)
                Log.Create (severity)
                    .WithHeader ("[{0,-30}] {1}", this, message)
                    .WithData (data)
                    .Submit ();
        }


        // trace sql
        protected void TraceSQL (DbCommandContext db, string message, Exception error = null, params object[] data)
            => TraceSQL (db, false, message, error, data);

        // trace sql
        protected void TraceSQL (DbCommandContext db, bool condition, string message, Exception error = null, params object[] data)
        {
            // The two-argument overload passes false here, so it logs only when the SQL trace flag
            // is set or an error is given; a non-null error is always logged, whatever the flag.
            if (condition || ShowSQL || error != null)
                TraceSQLAlways (db, message, error, data);
        }

        // write always to log
        protected void TraceSQLAlways (DbCommandContext db, string message, Exception error = null, params object[] data)
        {
            // Log data is ordered as the command's debug string, then the error (which may be
            // null), then the caller's extra items.
            object[] args = new object[] { db.ToDebugString (), error }.Concat (data).ToArray ();
            // Failures log at error severity and plain command traces at info, so filtering on
            // errors shows only failed commands.
            LogSeverity logseverity = error != null ? LogSeverity.error : LogSeverity.info;
            Trace (true, logseverity, message, args);
        }

        // write warning
        protected void Warning (bool condition, string message, params object[] data)
        {
            // Same header layout as Trace, but at warning level and with no severity choice;
            // ReadRecord uses it before rethrowing a row error.
            if (condition)
                Log.CreateWarning ()
                    .WithHeader ("[{0,-30}] {1}", this, message)
                    .WithData (data)
                    .Submit ();
        }

        // check
        // this is used ok based on strings set in this source
        protected void Check (bool condition, string message)
        {
            // Throws only when the condition is false. The message goes straight into the
            // exception, so it must already be complete text.
            if (!condition)
                throw new ApplicationException (message);
        }

        /* 1. Database procedures.
        -------------------------------------------------------------- */
        //
        // Register certificate.
        //
        public CertificateStatus CertificateRegister (CertificateParameters cp)
        {
            // Stays null if the procedure returns no CertificateStatus row; that case is turned
            // into an exception after the using block.
            CertificateStatus result = null;

            // The context is disposed when the block ends. The records are already materialized by
            // then, because ReadRecords reads everything eagerly.
            using (DbCommandContext db = OpenDatabase ())
            {
                // The timestamp is taken inside the context's scope and sent as the Timestamp
                // parameter through the date-time parameter helper.
                DateTime timestamp = UniqueTimeSource.GetUniqueTime ();

                // prepare command
                db.PrepareProcedure ("CUBE_P_CertificateRegister");

                // input
                db.AddDateTimeParameter ("Timestamp", timestamp);
                db.AddParameter ("KeyIdentifier", cp.KeyIdentifier);
                db.AddParameter ("ContentKey", cp.CertificateContentKey);
                // The same content key is sent twice: raw as ContentKey, and converted by
                // DigestFormatter.To20String as ContentKey20.
                db.AddParameter ("ContentKey20", DigestFormatter.To20String (cp.CertificateContentKey));
                db.AddParameter ("Content", cp.CertificateContent);
                db.AddParameter ("CertificateType", cp.CertificateType);
                db.AddParameter ("PublicKeyInfo", cp.PublicKeyInfo);
                db.AddParameter ("AlgorithmOID", cp.AlgorithmOID);
                db.AddParameter ("CommonName", cp.UserName);                // this is not name as in user but username/email as certificate CN
                db.AddParameter ("KeyBitSize", cp.KeyBitSize);
                db.AddParameter ("WantResult", 1);

                // Traced before execution, and only when ShowSQL is on. Afterwards OfType skips
                // every record of another type, and LastOrDefault keeps the last CertificateStatus
                // across all result sets. An error row throws from ReadRecord, which logs its own
                // warning.
                TraceSQL (db, "M4365-19: CUBE procedure [CUBE_P_CertificateRegister] ...");

                // execute statement and parse result
                result = ReadRecords (db)
                    .OfType<CertificateStatus> ()
                    .LastOrDefault ()
                    ;

            }

            // Callers never get null: a missing status row becomes an ApplicationException.
            if (result == null)
                throw new ApplicationException ("E4508-17: certificate status was not received.");

            return result;
        }

        //
        // Lookup certificate.
        //
        public CertificateData[] CertificateLookup(SignerReference signer)
        {
            List<CertificateData> result = new List<CertificateData>();
            // Holds any exception from execution so the finally block can pass it to TraceSQL.
            Exception error = null;

            using (DbCommandContext db = OpenDatabase())
            {
                try
                {
                    // prepare command
                    db.PrepareProcedure("CUBE_P_CertificateLookup");

                    // input
                    db.AddParameter("UserName", signer.UserName);
                    db.AddParameter("KeyIdentifier", signer.KeyIdentifier);

                    // execute statement
                    using (IDataReader reader = db.Command.ExecuteReader())
                    {
                        // Loops over every result set the procedure returns. Rows are read by
                        // fixed ordinals 1 to 4, and column 0 is not checked here, unlike the
                        // ReadRecord dispatch.
                        do
                        {
                            while (reader.Read())
                            {
                                result.Add(new CertificateData
                                {
                                    CertificateType = reader.ReadString(1),
                                    Encoded = reader.ReadBinary(2),
                                    UserName = reader.ReadString(3),
                                    KeyIdentifier = reader.ReadString(4),
                                });
                            }
                        }
                        while (reader.NextResult());
                    }
                }
                catch (Exception e)
                {
                    // Recording the error before rethrowing makes the finally trace log at error
                    // severity, even when SQL tracing is off.
                    error = e;
                    throw e.PreserveStackTrace();
                }
                finally
                {
                    // Runs on both paths. On success it logs only if ShowSQL is on; on failure it
                    // always logs, with the error attached.
                    TraceSQL(db, "M4509-33: CUBE procedure [CUBE_P_CertificateLookup]", error);
                }
            }

            // Gives an empty array when no rows come back.
            return result.ToArray();
        }

        /* 2. Database & record handling
        -------------------------------------------------------------- */
        // read records
        protected IEnumerable<object> ReadRecords (DbCommandContext db)
        {
            // Collects into a list so that the reader is closed before callers enumerate. Every
            // row in every result set is read before returning, so any row that fails to map makes
            // the whole call throw.
            List<object> result = new List<object> ();

            // execute statement
            using (IDataReader reader = db.Command.ExecuteReader ())
            {
                // A do/while loop reads the first result set before NextResult is asked to move
                // on; a while loop would skip the first set.
                do
                {
                    while (reader.Read ())
                        result.Add (ReadRecord (reader));
                }
                while (reader.NextResult ());
            }

            return result;
        }

        // read record
        protected object ReadRecord (IDataReader reader)
        {
            object result;
            // Starts at 0 so that the catch block has a value to print if GetInt32 on column 0
            // throws.
            RecordTypeID id = 0;

            try
            {
                // Column 0 must hold an int record-type code. A non-int or DBNull value throws, is
                // logged by the catch block and is rethrown.
                id = (RecordTypeID)reader.GetInt32 (0);
                // Passes false, so this trace is switched off.
                Trace (false, $"M4364-04: CUBE database record [{id.ToString ()}] ...");

                switch (id)
                {
                    // Both attach codes share one column layout, read by ReadAttachResult.
                    case RecordTypeID.AttachResult:
                    case RecordTypeID.AttachNotFound:
                        result = ReadAttachResult (reader);
                        break;
                    case RecordTypeID.RetentionStatus:
                        // Hand-mapped by ordinals 1 to 5; the two int columns are cast to the
                        // disposition enums with no range check.
                        result = new RetentionStatus
                        {
                            PolicyOwner = reader.ReadString (1),
                            StorageGroup = reader.ReadString (2),
                            PolicyDisposition = (PolicyDisposition)reader.ReadInt32 (3),
                            RetentionDisposition = (RetentionDisposition)reader.ReadInt32 (4),
                            StartTime = reader.ReadDateTime (5),
                        };
                        break;
                    case RecordTypeID.JobStatus:
                        // Only JobParameters in column 4 may be DBNull here (allowNull: true).
                        result = new JobStatus
                        {
                            JobID = reader.ReadInt32 (1),
                            JobType = reader.ReadString (2),
                            DueTime = reader.ReadDateTime (3),
                            JobParameters = reader.ReadString (4, allowNull: true),
                            SubjectID = reader.ReadInt32 (5),
                        };
                        break;
                    case RecordTypeID.ContentStatus:
                        // ReadTypedRecord fills this record by matching column names to properties
                        // instead of fixed ordinals.
                        result = ReadTypedRecord (reader, new ContentStatus ());
                        break;
                    case RecordTypeID.ContentBinding:
                        result = ReadTypedRecord (reader, new ContentBinding ());
                        break;
                    case RecordTypeID.RepositoryStatus:
                        result = new RepositoryStatus
                        {
                            Location = reader.ReadString (1, true),
                            Owner = reader.ReadString (2, true),
                        };
                        break;
                    case RecordTypeID.RepositoryCertificateStatus:
                        result = new RepositoryCertificateStatus
                        {
                            Purpose = reader.ReadString (1),
                            Certificate = reader.ReadBinary (2),
                        };
                        break;
                    case RecordTypeID.NodeStatus:
                        result = ReadTypedRecord (reader, new NodeStatus ());
                        break;
                    case RecordTypeID.StorageStatus:
                        result = ReadTypedRecord (reader, new StorageStatus ());
                        break;
                    case RecordTypeID.PolicyStatus:
                        result = ReadTypedRecord (reader, new RetentionPolicyStatus ());
                        break;
                    case RecordTypeID.SessionStatus:
                        result = new SessionStatus
                        {
                            UserName = reader.ReadString (1),
                            SessionIdentifier = reader.ReadString (2),
                            GeneralAccess = (AccessPrivilege)reader.ReadInt32 (3),
                            AssertedQuota = reader.ReadInt64 (4),
                            ActiveQuota = reader.ReadInt64 (5, true),
                            BSUsed = reader.ReadInt64 (6, true),
                            BSPurchased = reader.ReadInt64 (7, true),
                        };
                        break;
                    case RecordTypeID.CertificateStatus:
                        result = new CertificateStatus
                        {
                            CertificateID = reader.ReadInt32 (1),
                            KeyIdentifier = reader.ReadString (2),
                        };
                        break;
                    case RecordTypeID.AuthAccessTokenData:
                        // ExpiresIn is read as a plain int from column 2.
                        result = new AuthTokenData
                        {
                            AccessToken = reader.ReadString (1),
                            ExpiresIn = reader.ReadInt32 (2),
                        };
                        break;
                    case RecordTypeID.AuthAuthorizationTicket:
                        // Uses IDataRecord.GetString directly rather than the ReadString helper.
                        // IsAuthenticated is set to true whenever this row type arrives.
                        result = new AuthorizationTicket
                        {
                            IsAuthenticated = true,
                            UserName = reader.GetString (1),
                            SessionIdentifier = reader.GetString (2),
                            KeyIdentifier = reader.GetString (3),
                        };
                        break;
                    case RecordTypeID.ErrorIndication:
                        {
                            // An error row carries its message in column 1. The code in column 2
                            // is read only if the row has more than two columns: a two-column row
                            // (type, message) gives 2 < 2 false, and so ApplicationError.
                            string message = reader.ReadString (1);
                            ErrorStatusCode errorcode = (2 < reader.FieldCount) ? (ErrorStatusCode)reader.ReadInt32 (2, true, 1) : ErrorStatusCode.ApplicationError;
                            // This throw is also caught below, logged as a warning and rethrown,
                            // which aborts the whole ReadRecords call.
                            throw new CubeDatabaseException (message, errorcode);
                        }
                    case RecordTypeID.ReplicationHeader:
                        // All the replication record types use the name-mapped reader.
                        result = ReadTypedRecord (reader, new Replication.Data.ReplicationHeader ());
                        break;
                    case RecordTypeID.AnchorReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.AnchorReplicationRecord ());
                        break;
                    case RecordTypeID.AttachmentReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.AttachmentReplicationRecord ());
                        break;
                    case RecordTypeID.RetentionReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.RetentionReplicationRecord ());
                        break;
                    case RecordTypeID.SignatureReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.SignatureReplicationRecord ());
                        break;
                    case RecordTypeID.PolicyReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.PolicyReplicationRecord ());
                        break;
                    case RecordTypeID.AccessControlReplication:
                        result = ReadTypedRecord (reader, new Replication.Data.AccessControlReplicationRecord ());
                        break;
                    case RecordTypeID.ReplicationTrailer:
                        result = ReadTypedRecord (reader, new Replication.Data.ReplicationTrailer ());
                        break;

                    case RecordTypeID.SubscriptionStatus:
                        result = ReadTypedRecord (reader, new SubscriptionStatus ());
                        break;
                    case RecordTypeID.NotificationRecipient:
                        result = ReadTypedRecord (reader, new NotificationRecipient ());
                        break;
                    case RecordTypeID.BackupStatus:
                        result = ReadTypedRecord (reader, new BackupStatus ());
                        break;

                    case RecordTypeID.ContentContainerStatus:
                        result = ReadTypedRecord (reader, new ContentContainerStatus ());
                        break;

                    case RecordTypeID.ConsensusReplicationStatus:
                        result = ReadTypedRecord (reader, new ConsensusReplicationStatus ());
                        break;                      

                    case RecordTypeID.PermissionRecord:
                        result = ReadTypedRecord (reader, new PermissionRecord ());
                        break;

                    case RecordTypeID.AccessControlResult:
                        result = ReadTypedRecord (reader, new AccessControlResult ());
                        break;
                    case RecordTypeID.GroupMemberResult:
                        result = ReadTypedRecord (reader, new GroupMemberResult ());
                        break;
                    case RecordTypeID.VoucherStatus:
                        result = ReadTypedRecord (reader, new VoucherStatus ());
                        break;
                    default:
                        // An unknown code stops reading. The ArgumentException passes through the
                        // catch block, which logs it with the numeric id.
                        throw new ArgumentException ($"E4265-26: CUBE recordtype [{id.ToString ()}] was not supported.");
                }
            }
            catch (Exception error)
            {
                // The warning carries the current stack trace and the exception object as log
                // data, before the same exception is rethrown.
                Warning (true, "W4525-17: CUBE database record " + id.ToString ().SQLIDQuote () + $" error: {error.Message}", Log.GetStackTrace (), error);
                throw error.PreserveStackTrace ();
            }

            return result;
        }

        // attach result
        protected AttachResult ReadAttachResult (IDataReader reader)
        {
            // Columns 1 to 7 hold the attach data, with column 0 being the record-type code.
            // ContentType and ContentIndex must not be null, while Content and Disposition may be.
            AttachResult result = new AttachResult ();

            result.ContentKey = reader.ReadBinary (1);
            result.InsertTime = reader.ReadDateTime (2);
            result.UpdateTime = reader.ReadDateTime (3);
            result.ContentType = reader.ReadString (4);         // NOT NULL
            result.ContentIndex = reader.ReadString (5);        // NOT NULL
            result.Content = reader.ReadBinary (6, true);
            result.Disposition = (AttachDisposition)reader.ReadInt32 (7, true);

            // A signature is read only when the row has at least 13 columns (ordinals 0 to 12) and
            // column 8 is not null. For example, a row with 8 fields leaves Signatures unset.
            if (13 <= reader.FieldCount && !reader.IsDBNull (8))
            {
                AttachmentSignature signature = new AttachmentSignature ();
                signature.UserName = reader.ReadString (8);               // NOT NULL
                signature.KeyIdentifier = reader.ReadString (9);          // NOT NULL
                signature.Method = (SignatureMethod)reader.ReadInt32 (10);
                signature.SignatureTime = reader.ReadDateTime (11, true);
                signature.VerifyData = reader.ReadBinary (12);

                // A row describes at most one signature, so the list always has exactly one
                // element.
                result.Signatures = new[] { signature }.ToList ();
            }

            return result;
        }

        // read to typed objects
        private object ReadTypedRecord (IDataReader reader, object result)
        {
            // The runtime type of the supplied instance is the type whose properties the mappings
            // target.
            Type type = result.GetType ();

            // get cached mappings
            Common.Data.Mappings.Mapping[] mappings = SqlRecordMappingFactory.GetRecordMapping (reader, type, 1);

            // read
            for (int i = 1; i < reader.FieldCount; i++)
            {
                // The mapping array is indexed by column ordinal, so it must have at least
                // FieldCount entries. The loop starts at 1 so that the record-type column is never
                // mapped.
                Common.Data.Mappings.Mapping mapping = mappings[i];

                // only mapped if match is found on property name
                if (mapping != null)
                    mapping.Apply (reader, result);
            }

            // Returns the same instance that was passed in, now filled; columns without a mapping
            // leave the object's defaults in place.
            return result;
        }

        // read content record
        protected Replication.Data.ContentReplicationRecord ReadContentRecord (DbCommandContext db, byte[] contentkey)
        {
            // The key is set first, so the record is returned with its key even when the procedure
            // finds no row.
            Replication.Data.ContentReplicationRecord result = new Replication.Data.ContentReplicationRecord ();
            result.ContentKey = contentkey;

            // prepare procedure
            db.PrepareProcedure ("CUBE_P_ContentRead");
            // Reuses the caller's context, which the caller owns and disposes; any command
            // prepared on it earlier is replaced.
            db.AddParameter ("ContentKey", contentkey);

            // execute statement
            using (IDataReader reader = db.Command.ExecuteReader ())
            {
                // Only the first row of the first result set is used. With no row, ContentLength
                // and Content keep their defaults.
                if (reader.Read ())
                {
                    // Length and content come from ordinals 2 and 3, and both may be DBNull.
                    result.ContentLength = reader.ReadInt64 (2, true);
                    result.Content = reader.ReadBinary (3, true);
                    // OR-ing in 0 leaves the disposition unchanged, so StoredInCatalog is added
                    // only when the content came back from the database.
                    result.Disposition |= (result.Content == null) ? 0 : Replication.Data.ContentRecordDisposition.StoredInCatalog;
                }
            }

            return result;
        }
    }
}
