/*
 * Keeps web session items and web server registrations in a SQL database through stored
 * procedures, on top of the session handling of its base class. The base class's persistence hooks
 * are overridden, so item writes, lookups and expiries reach this class. Each operation asks
 * GetConnection for its own connection. Servers enlist under a SHA-256 key of their serialized
 * manifest, are switched to the Void state with that key, and are listed by logical name together
 * with their URL and session support. Database calls are logged only while ShowDatabase is true.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Communication.Server.HTTP
{
    using Common;
    using Common.Data;
    using Communication.Server.HTTP.Messages;
    using Communication.Interfaces;

    /// <summary>
    ///  A session manager that also integrates a SQL Server database to implement resilience.
    /// </summary>
    [IncludeType(typeof(IDbCommandExtensions))]
    [IncludeType(typeof(IDbDataReaderExtensions))]
    public abstract class SqlWebSessionManager : BasicWebSessionManager, IWebServerManager
    {
        const string _preamble = "quasadex:WebServer:";

        /// <summary>
        /// Each database operation calls this once and passes the result either with
        /// disposeconnection set or into a using block, so every call needs to return a connection
        /// that may be disposed after that one operation.
        /// </summary>
        public abstract IDbConnection GetConnection();

        protected override bool IsPersistSupported => true;

        /// <summary>
        /// Logs the command text and the given arguments next to this manager's name in padded
        /// columns.
        /// </summary>
        protected void TraceDB(DbCommandContext db, params object[] arguments)
        {
            if (ShowDatabase)
            {
                Log.Debug("[{0,-30}] {1,-36} {2}", this, 
                    db.Command.CommandText, 
                    arguments.ToSeparatorList());
            }
        }

        protected override SessionManagerWriteResponse OnPersistWrite(SessionManagerWriteRequest request)
        {
            try
            {
                var response = new SessionManagerWriteResponse();

                var item = request.ItemKey;
                // The timestamp is sent in ticks, the same unit that Enlist and UnEnlist use for
                // their T parameter.
                long time = request.Timestamp.Ticks;
                byte[] id = request.SessionIdentifier;
                int sessionid;

                using (var db = new DbCommandContext(GetConnection(), disposeconnection: true))
                {
                    db.PrepareProcedure("WEB_SESSION_SET");
                    db.AddParameter("T", time);
                    db.AddParameter("SessionKey", request.SessionIdentifier);
                    db.AddParameter("ItemKey", item);
                    db.AddParameter("ContentType", request.ContentType);
                    db.AddParameter("Content", request.Content);
                    // The session key is sent twice: as raw bytes under SessionKey and in its
                    // To20String text form under SessionTag.
                    db.AddParameter("SessionTag", request.SessionIdentifier.To20String());
                    // WEB_SESSION_SET returns the numeric session id as a scalar, and the identity
                    // update below needs it. A null or non-int result makes the cast throw, which
                    // fails the whole write.
                    sessionid = (int)db.Command.ExecuteScalar();
                    TraceDB(db, id.To7String(), item, request.Content?.Length ?? 0, sessionid);
                    Trace("persisted ({0}, {1})", id.To20String(), item);

                    // updating SESSION_IDENTIFIER entry with authentication identity

                    var sad = request.SAD;
                    // The identity row is written only when authentication data with a key id is
                    // present, and it uses the same open connection and the same timestamp as the
                    // item write.
                    if (sad?.KeyID != null)
                        {
                        db.PrepareProcedure("WEB_SESSION_IDENTITY_SET");
                        db.AddParameter("T", time);
                        db.AddParameter("SessionID", sessionid);
                        db.AddParameter("KeyID", sad.KeyID);
                        db.AddParameter("AName", sad.UPN);
                        db.AddParameter("Realm", sad.Realm);
                        db.Command.ExecuteNonQuery();
                        TraceDB(db);
                    }
                }

                if (Verbose)
                {
                    // A write that carries no byte content is traced as a deletion of the item.
                    if (request.Content is byte[] a)
                    {
                        Trace("{0}", "session " + id.To20String() + " persisted item " + item.SQLIDQuote() + 
                            " type " + request.ContentType.Quote() + ".");
                    }
                    else
                    {
                        Trace("session {0} deleted {1}.", id.To20String(), item);
                    }
                }

                response.Success = true;
                return response;

            }
            catch (Exception x)
            {
                // Every failure in the write is logged as a warning and then rethrown inside an
                // ApplicationException, with the original exception kept as the inner exception.
                var failuremessage = "E2496-04: session manager [" + this + "] failed to process write-request";
                Warning(failuremessage + ":\n" + x.ToSummaryString());
                throw new ApplicationException(failuremessage + ".", x);
            }
        }

        protected override SessionManagerLookupResponse OnPersistLookup(SessionManagerLookupRequest request)
        {
            // Success is set only when a row is found. Only the first row is read, with the
            // content type in column 0 and the content in column 1.
            var response = new SessionManagerLookupResponse();
            using (var db = new DbCommandContext(GetConnection(), disposeconnection: true))
            {
                db.PrepareProcedure("WEB_SESSION_LOOKUP");
                db.AddParameter("SessionKey", request.SessionIdentifier);
                db.AddParameter("ItemKey", request.ItemKey);
                using (var reader = db.Command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        response.ContentType = reader.GetString(0);
                        response.Content = reader.ReadBinary(1);
                        response.Success = true;
                    }
                }
                TraceDB(db, request.SessionIdentifier.To7String(), request.ItemKey, response.Success ? "ok" : "no-result");
            }
            return response;
        }

        protected SqlWebSessionManager() { }

        // session life-time extension and expiration
        protected override void PersistExpire(IWebBrowserSession session)
        {
            // expire session in database:
            try
            {
                // The command is built directly on a connection held in a using block, and any
                // error is only logged, so the base expiry below still runs when the database call
                // fails.
                using (IDbConnection connect = GetConnection())
                {
                    using (var db = connect.CreateCommand())
                    {
                        var offset = DateTime.UtcNow - session.ExpirationTime;
                        db.CommandType = CommandType.StoredProcedure;
                        db.CommandText = "WEB_SESSION_EXPIRE";
                        db.AddParameter("SessionKey", session.SessionIdentifier);
                        db.AddParameter("ExpirationTime", session.ExpirationTime);
                        db.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception x)
            {
                Log.Warning("[PersistExpire] SQL error, ignored:\n{0}", x.ToSummaryString());
            }

            // invokce-less expiration (implementation is allowed to execute callback again):
            base.PersistExpire(session);
        }

        public virtual byte[] Enlist(ServerManifest manifest, WebServerState state)
        {
            byte[] supportdata;
            string mediatype;

            // The session support text is validated before anything is serialized or written, so
            // an invalid value throws before the database is touched.
            var support = ValidateSessionSupport(manifest.SessionSupport);
            SessionDataSerializer.Serialize(manifest, out mediatype, out supportdata);
            // The server identifier is the SHA-256 hash of the serialized manifest, so identical
            // serialized bytes give the same key and any changed field gives a different one.
            byte[] supportkey = supportdata.ToSHA256();

            var moment = Common.UniqueTimeSource.GetUniqueTime();
            try
            {
                using (var db = new DbCommandContext(GetConnection(), disposeconnection: true))
                {
                    db.PrepareProcedure("WEB_SERVER_ENLIST");
                    db.AddParameter("T", moment.Ticks);
                    db.AddParameter("ServerIdentifier", supportkey);
                    db.AddParameter("LogicalName", manifest.LogicalName);
                    db.AddParameter("PhysicalAddress", manifest.PhysicalAddress);
                    db.AddParameter("Instance", manifest.Instance);
                    db.AddParameter("ServerState", (int)state);
                    db.AddParameter("SessionSupport", (int)support);
                    var identifier = (int)db.Command.ExecuteScalar();
                    TraceDB(db, manifest.LogicalName, manifest.PhysicalAddress, 
                        supportkey.To7String());
                }
            }
            catch (Exception x)
            {
                // Only database errors are wrapped here. Validation and serialization errors from
                // above are outside the try block and propagate unchanged.
                throw new ApplicationException("E2196-15: procedure WEB_SERVER_ENLIST failed.", x);
            }
            return supportkey;
        }

        /// <summary>
        /// Unenlisting sets the server state to Void through WEB_SERVER_CHANGE rather than removing
        /// the server. Unlike Enlist and Select, its errors are not wrapped.
        /// </summary>
        public virtual void UnEnlist(byte[] serveridentifier)
        {
            using (var db = new DbCommandContext(GetConnection(), true))
            {
                db.PrepareProcedure("WEB_SERVER_CHANGE");
                db.AddParameter("T", Common.UniqueTimeSource.GetUniqueTime().Ticks);
                db.AddParameter("ServerIdentifier", serveridentifier);
                db.AddParameter("ServerState", (int)WebServerState.Void);
                db.Command.ExecuteNonQuery();
                TraceDB(db, serveridentifier.To20String());
            }
        }

        public virtual IEnumerable<WebServerMapping> Select(string logicalname, byte[] serveridentifier)
        {
            var result = new List<WebServerMapping>();
            try
            {
                using (var db = new DbCommandContext(GetConnection(), disposeconnection: true))
                {
                    db.PrepareProcedure("WEB_SERVER_SELECT");
                    db.AddParameter("LogicalName", logicalname);
                    // A null identifier is passed through as it is and shows as "(any)" in the
                    // trace.
                    db.AddParameter("ServerIdentifier", serveridentifier);
                    using (var reader = db.Command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column 2 holds the session support as an integer, which is cast
                            // straight to WebSessionSupport.
                            result.Add(new WebServerMapping
                            {
                                URL = reader.GetString(0),
                                ServerIdentifier = reader.ReadBinary(1),
                                SessionSupport = (WebSessionSupport) reader.GetInt32(2),
                            });
                        }
                    }
                    TraceDB(db, logicalname, serveridentifier?.To20String() ?? "(any)", result.Count);
                }
            }
            catch (Exception x)
            {
                throw new ApplicationException("E2196-18: procedure WEB_SERVER_SELECT failed.", x);
            }
            return result;
        }

        WebSessionSupport ValidateSessionSupport(string argument)
        {
            // Parsing ignores case, and a null or unmatched string raises ArgumentException.
            if (!Enum.TryParse<WebSessionSupport>(argument, true, out var support))
            {
                throw new ArgumentException("E2196-14: session support argument " 
                    + argument.Quote() + " was not valid.");
            }
            return support;
        }
    }
}
