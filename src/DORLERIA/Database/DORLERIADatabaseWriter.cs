using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Common;
using Common.Data;
using Security;
using Security.Context;
using Security.Streams;
using DORLERIA.Changes;
using DORLERIA.Content.Streams;
using DORLERIA.Database;
using DORLERIA.Database.Abstract;
using DORLERIA.Database.Results;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;

namespace DORLERIA.Database
{
    /// <summary>
    /// Implements writing a change-set proper.
    /// </summary>
    /// <remarks>
    /// This includes registration of the change-set, and its
    /// change items, as well as any additional infrastructure
    /// necessary for the UDS-A storage design.
    /// </remarks>
    public class DORLERIADatabaseWriter
        : AONDBObject
    {
        /// <summary>
        /// Context that is private to the write.
        /// </summary>
        /// <seealso cref="DORLERIADatabaseWriter"/>
        protected class WriteContext
            : IDisposable
        {
            /// <summary>
            /// Filled by Write after RegisterCollection returns; CollectionID reads through it, so
            /// it must be set before any change-set or change registration.
            /// </summary>
            public RegistrationResult ChangeSetRegistration;

            /// <summary>
            /// Filled by Write after the collection is registered; ChangeSetID reads through it, so
            /// it is null until RegisterChangeSet returns.
            /// </summary>
            public RegistrationResult CollectionRegistration;

            /// <see cref="ChangeSetKey"/>
            private readonly Lazy<byte[]> _changesetkey;

            /// <see cref="Timestamp"/>
            private readonly Lazy<DateTime> _timestamp;

            /// <summary>
            /// Gets the change-set that was submitted for the write.
            /// </summary>
            public ChangeSet ChangeSetOriginal
                { get; }

            /// <summary>
            /// Gets the 256-bit digest that identifies the change-set instance.
            /// </summary>
            public byte[] ChangeSetKey
                => this._changesetkey.Value;

            /// <summary>
            /// Gets the unique differentiator for the change-set.
            /// </summary>
            /// <seealso cref="ChangeSetRegistration"/>
            public int ChangeSetID
                => this.ChangeSetRegistration.ID;

            /// <summary>
            /// Gets the unique differentiator for the collection.
            /// </summary>
            /// <seealso cref="CollectionRegistration"/>
            public int CollectionID
                => this.CollectionRegistration.ID;

            /// <inheritdoc cref="INamespaceWithURI.URI"/>
            public string CollectionURI
                { get; }

            /// <summary>
            /// Helper that adapts the reference to the configured
            /// repository for convenience.
            /// </summary>
            public IRepository OriginalRepository
                => this.Parent.OriginalRepository;

            /// <inheritdoc cref="OriginalRepository"/>
            public string OriginalRepositoryURI
                => this.OriginalRepository?.Location;

            /// <summary>
            /// Gets a reference back to the logical enclosing entity.
            /// </summary>
            /// <seealso cref="DORLERIADatabaseWriter"/>
            protected DORLERIADatabaseWriter Parent
                { get; }

            /// <summary>
            /// Gets the timestamp generated for the present write.
            /// </summary>
            /// <remarks>
            /// This property caches the timestamp so that it can be read more than
            /// once interchangeably.
            /// </remarks>
            public DateTime Timestamp
                => this._timestamp.Value;

            /// <summary>
            /// Gets the user name with which the change-set was submitted.
            /// </summary>
            public string UserName
                => this.ChangeSetOriginal.Author as string
                    ?? this.Parent.UserName;

            /// <summary>
            /// Constructor bootstraps the write-context.
            /// </summary>
            /// <param name="parent">the parent instance-object</param>
            /// <param name="colluri">the collection identifier URI</param>
            /// <param name="cset">the write-request change-set</param>
            public WriteContext(DORLERIADatabaseWriter parent,
                string colluri, ChangeSet cset)
            {
                this.Parent =
                    parent;

                this.CollectionURI =
                    colluri
                        ?? throw new ArgumentNullException(nameof(colluri));

                this.ChangeSetOriginal =
                    cset;

                // Deferred because the key folds in UserName, which reads the parent's UserName;
                // evaluated on first read and then fixed for the whole write.
                this._changesetkey =
                    new(()
                            => DORLERIADatabaseComputations
                                .ComputeChangeSetKey(
                                    this.CollectionURI,
                                    this.UserName,
                                    this.ChangeSetOriginal));

                // One unique time per write, drawn lazily so every change registered in this write
                // carries the same Timestamp value.
                this._timestamp =
                    new(()
                            => UniqueTimeSource
                                .GetUniqueTime());
            }

            /// <inheritdoc cref="IDisposable.Dispose()"/>
            public void Dispose()
            { }
        } // class DORLERIADatabaseWriter.WriteContext

        /// <summary>
        /// Creates a change-set between the in-memory logical
        /// representation and the database.
        /// </summary>
        /// <param name="db">the database to solicit</param>
        /// <param name="colluri">the collection-identifier URI</param>
        /// <param name="changeset">
        /// the change-set tree that is to be written
        /// </param>
        /// <remarks>
        /// This operation takes a change-set, and sends it off to the
        /// database for registration.
        /// </remarks>
        public ChangeSet Write(DbCommandContext db,
                string colluri, ChangeSet changeset)
        {
            // motivation for passing in the collection URI rather than
            // deriving from the change-set tree, if there is one: which
            // is not guaranteed as op-load status may be set on a child
            // item ~ container independence.
            CheckArgument(
                ValidateCollectionURI(colluri),
                $"E4185-07: collection URI missing or malformed.");

            // The context lives only for this write; its lazy key and timestamp are never shared
            // with another call.
            using (WriteContext wc = new(this, colluri, changeset))
            {
                // UserName falls back to the writer's UserName only when the change-set Author is
                // not a string, so both being absent stops the write here.
                CheckArgument(
                    wc.UserName != null,
                    $"E4185-06: username argument required.");

                // -----------------------------------------------
                // building tree registration items & their chain

                // order matters for the chain
                wc.CollectionRegistration =
                    this.RegisterCollection(
                        db,
                        wc);

                // Must follow the collection registration, since the change-set procedure takes
                // CollectionID and RegisterChangeSet checks that registration is present.
                wc.ChangeSetRegistration =
                    this.RegisterChangeSet(
                        db, wc,
                        changeset);

                // Visits every change item after the change-set is registered, because each change
                // registration needs ChangeSetID; returning false from WriteChange would cut the
                // traversal short.
                changeset.Filter(
                    e => this.WriteChange(db, wc, e),
                    true);

                // extend the representation with the write result
                changeset.CollectionID =
                    wc.CollectionID;

                // The change-set ID is handed back through UserContext; WriteChangeSet later casts
                // it to int for the stream registration.
                changeset.UserContext =
                    wc.ChangeSetID;
            }

            // --------------------------
            // trace for debuging support

            // ** trace can only be done after the complete context is
            //  computed because of infix dependencies: collection key,
            //  change-set key, path & derived details.
            this.Trace(
                this.ShowWrite,
                $"M4185-12: DORLERIA collection "
                    + $"{colluri.Quote()} write:",
                changeset.ToDebugString(),
                Log.GetStackTrace());

            // Returns the same instance it was given, now carrying CollectionID, UserContext and
            // the database-assigned change times.
            return changeset;
        }

        /// <summary>
        /// Gets a reference to the default repository to use with writes.
        /// </summary>
        public IRepository DefaultRepository
            { get; set; }

        /// <summary>
        /// Gets or sets the repository on behalf of which content writes are done.
        /// </summary>
        /// <see cref="IStreamContent.SelectedRepository"/>
        public IRepository OriginalRepository
            { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the user on whose behalf the
        /// write is to be done.
        /// </summary>
        /// <remarks>
        /// This property specifies the user name on-whose-behalf the
        /// write operation is done against the low-level database SP layer.
        /// </remarks>
        public string UserName
            { get; set; }

        /// <summary>
        /// Setup collection for saving change-sets.
        /// </summary>
        /// <param name="db">the database to solicit</param>
        /// <param name="collectionuri">the collection-identifier URI</param>
        /// <param name="displayname">the optional display name of the collection</param>
        public RegistrationResult SetupCollection(DbCommandContext db,
                string collectionuri,
                string displayname = null)
        {
            // Registers with the writer's own UserName rather than a change-set author, because no
            // change-set exists yet.
            return
                this.RegisterCollection(
                    db,
                    this.UserName,
                    collectionuri,
                    displayname);
        }

        /// <summary>
        /// Writes a single change item, and its stream content, to the database.
        /// </summary>
        /// <param name="db">the database to solicit</param>
        /// <param name="wc">the write context</param>
        /// <param name="e">the change item visited by the filter</param>
        /// <returns><c>true</c> to continue with the traversal</returns>
        /// <exception cref="NotSupportedException">
        /// the content of the change is not stream content
        /// </exception>
        private bool WriteChange(DbCommandContext db,
                WriteContext wc, ChangeSetFilterArgs e)
        {
            // Only stream content or no content is accepted; any other content type throws before
            // the change is registered.
            var content =
                e.Change.Content;

            switch (content)
            {
            case IStreamContent sc:
                // Without a digest the stream cannot be keyed, so only a warning is written and
                // the change itself is still registered below.
                if (null != sc.OriginalDigest)
                {
                    // Precedence is the write's original repository, then the content's selected
                    // repository, then the writer default.
                    var repository =
                        this.WriteRepositorySelect(wc, sc);

                    if (null != repository)
                    {
                        // "." is the location reported by the database-backed repository; any
                        // other location is still registered, only with a warning.
                        if ("." != repository.Location)
                        {
                            Warning(ShowWarnings,
                                $"W5016-13: @WriteChange "
                                    + $"non-default repository "
                                    + $"{repository.Location}.");
                        }

                        // Content class 0 marks ordinary change content; a missing FileSize is
                        // sent as 0.
                        this.RegisterContent(
                            db,
                            sc.OriginalDigest,
                            sc.Source,
                            wc.CollectionID,
                            repository.Location,
                            sc.FileSize.GetValueOrDefault(),
                            wc.ChangeSetID,
                            0,
                            wc.ChangeSetOriginal
                                .IsAggregate);
                    }
                    else
                    {
                        // Written regardless of the warning switch, since the stream is then left
                        // unregistered for this change.
                        Warning(true,
                            $"W4262-05: content "
                                + $"[{content}] repository unspecified, "
                                + $"stream registration omitted.");
                    }
                }
                else
                {
                    Warning(true,
                        $"W4262-06: original digest was missing on "
                            + $"[{sc}].");
                }
                break;

            case null:
                // A file change with no content is allowed but reported; other kinds without
                // content pass silently.
                if (DORLERIA.Changes.Template.@file == e.Change.Kind)
                {
                    Warning(this.ShowWarnings,
                        $"W4272-05: file change did not have "
                            + $"content.",
                        e.Change.ToDebugString());
                }
                break;

            default:
                throw
                    new NotSupportedException(
                        $"E4338-06: content "
                            + $"[{content}] was not supported.");
            }

            // register the change
            var changeparent =
                e
                    .Ancestors
                        .FirstOrDefault()
                            ?.Incarnation;

            // The nearest ancestor's incarnation links the change to its container; a top-level
            // item has no ancestor and sends a null container time.
            this.RegisterChange(
                db, wc,
                e.Path, e.Change,
                cj: changeparent);

            // Always continues, so one item never stops the visit of its siblings.
            return true;
        }

        /// <summary>
        /// Gets the repository (object) with which the write is
        /// to be associated.
        /// </summary>
        /// <param name="wc">the write context</param>
        /// <param name="sc">the stream content that is written</param>
        /// <returns>the selected repository, or <c>null</c></returns>
        /// <remarks>
        /// This function encapsulates the repository selection
        /// logic for use with write context operations.
        /// </remarks>
        private IRepository WriteRepositorySelect(WriteContext wc,
            IStreamContent sc)
        {
            // Returns null only when all three sources are null; the caller then skips stream
            // registration.
            return
                wc.OriginalRepository
                    ?? (sc.SelectedRepository
                            as IRepository
                            ?? this.DefaultRepository);
        }

        /// <summary>
        /// Executes the database registration procedure that registers
        /// the collection of the write context.
        /// </summary>
        /// <param name="db">the database to send the command</param>
        /// <param name="wc">the page of work to do</param>
        /// <returns>
        /// a reference to the collection registration record
        /// </returns>
        private RegistrationResult RegisterCollection(
            DbCommandContext db, WriteContext wc)
        {
            return
                this.RegisterCollection(
                    db,
                    wc.UserName,
                    wc.CollectionURI);
        }

        /// <summary>
        /// A fresh unique time goes into the instance key, so two calls with the same user and URI
        /// still yield different keys.
        /// </summary>
        private RegistrationResult RegisterCollection(
            DbCommandContext db, string username,
            string collectionuri = null,
            string displayname = null)
        {
            var timestamp =
                UniqueTimeSource.GetUniqueTime();

            // Example: user "u" and URI "c" give "dorleria:4271:u:c:" followed by the base-36 time;
            // only its SHA-256 digest is sent.
            var registrationkey =
                "dorleria:4271:"
                    + $"{username}"
                    + $":{collectionuri}"
                    + $":{timestamp.EncodeBase36()}";

            db.PrepareProcedure("DORLERIA_P_CollectionRegister");

            db.AddParameter("UserName", username);
            db.AddParameter("CollectionURI", collectionuri);
            db.AddParameter("DisplayName", displayname);
            db.AddDateTimeParameter(
                "IncarnationTime",
                    timestamp);
            db.AddParameter(
                "InstanceKey",
                    registrationkey.ToSHA256());

            return this.ExecuteRegistration(db);
        }

        private RegistrationResult RegisterChangeSet(
            DbCommandContext db, WriteContext wc,
            ChangeSet changeset)
        {
            // The change-set row references the collection, so RegisterCollection must have run
            // first.
            Check(null
                    != wc.CollectionRegistration);

            db.PrepareProcedure("DORLERIA_P_ChangeSetWrite");

            // required to index the write
            db.AddParameter("UserName", wc.UserName);
            // Shared with every change of this write, because the timestamp is cached in the
            // context.
            db.AddDateTimeParameter("Timestamp", wc.Timestamp);
            db.AddParameter(
                "CollectionID",
                    wc.CollectionID);

            // supplemental identifiers to store sessions
            db.AddParameter(
                "ChangeSetIdentifier",
                    changeset.ID);

            // Goes through the local helper so a missing ChangeTime is sent as a database null
            // rather than failing.
            this.AddDateTimeParameter(
                db,
                "ChangeSetTime",
                    changeset.ChangeTime);

            db.AddParameter(
                "ChangeSetKey",
                    wc.ChangeSetKey);

            db.AddParameter(
                "OriginalRepositoryURI",
                    wc.OriginalRepositoryURI);

            db.AddParameter(
                "IsAggregate",
                    changeset.IsAggregate ? 1 : 0);

            return
                this.ExecuteRegistration(
                    db);
        }

        private RegistrationResult RegisterChange(
            DbCommandContext db, WriteContext wc,
            IEnumerable<string> path, Change change,
            DateTime? cj)
        {
            // Changes reference the change-set row, so RegisterChangeSet must have run first.
            Check(null
                != wc.ChangeSetRegistration);

            // An empty path throws here; every change item is expected to have at least its own
            // name.
            var itemname =
                path.Last();

            // Drops the last element. Example: ["a","b","c"] gives container "a/b"-style path of
            // ["a","b"] and item name "c".
            var containerpath =
                path
                    .Reverse()
                        .Skip(1)
                            .Reverse()
                                .ToPath();

            db.PrepareProcedure("DORLERIA_P_ChangeWrite");

            db.AddParameter("UserName", wc.UserName);
            db.AddDateTimeParameter("Timestamp", wc.Timestamp);
            db.AddParameter("CollectionID", wc.CollectionID);

            db.AddParameter("ChangeSet",
                wc.ChangeSetID);

            this.AddDateTimeParameter(
                db,
                "ContainerTime",
                    cj);

            db.AddParameter(
                    "ContainerPath",
                        containerpath);

            db.AddParameter("ItemName", itemname);

            // Depth is zero-based: a top-level item of path length 1 has depth 0.
            db.AddParameter(
                    "Depth",
                        path.Count() - 1);

            // "raw" because Kind is not "opcode adjusted"
            db.AddParameter(
                "Kind",
                    (int) change.R.Kind);

            // Falls back to the change-set time when the item has no incarnation of its own; the
            // database may still assign another.
            this.AddDateTimeParameter(
                    db,
                    "IncarnationTime",
                        change.R.Incarnation
                            ?? wc.ChangeSetOriginal
                                    .ChangeTime);

            this.AddDateTimeParameter(
                    db,
                    "ChangeTime",
                        change.R.ChangeTime
                            ?? wc.ChangeSetOriginal
                                    .ChangeTime);

            // The same type rule as WriteChange is repeated because RegisterChange may be reached
            // with any change.
            if (change.Content is IStreamContent sc)
            {
                db.AddParameter(
                        "ContentKey",
                            sc.OriginalDigest);

                db.AddParameter(
                    "FileSize",
                        sc.FileSize);
            }
            else if (change.Content != null)
            {
                throw
                    new NotSupportedException(
                        $"E4186-06: change content "
                            + $"[{change.Content}] "
                            + $"was not accepted.");
            }

            // Runs before the trace so the trace can show the disposition the database returned.
            var result =
                this.ExecuteRegistration(
                    db);

            this.Trace(this.ShowWrite,
                $"M4185-15: DORLERIA collection "
                    + $"{wc.CollectionURI.Quote()} "
                    + $"{result.Disposition.ToString().PadRight(16)} "
                    + $"{path.ToPath().Quote()}:",
                db.ToDebugString());

            // adopt the times that the database assigned to this change
            change
                .WithIncarnation(result.IncarnationTime)
                .WithChangeTime(result.ChangeTime);

            return result;
        }

        /// <summary>
        /// Shared by change content and serialized change-sets; the defaults of zero mean
        /// "unspecified" to the stored procedure.
        /// </summary>
        internal RegistrationResult RegisterContent(
            DbCommandContext db,
            byte[] contentkey,
            string streamlocator,
            int collectionid,
            string repositoryuri,
            long contentlength = default, // default: unspecified
            int changesetid = default, // default: unspecified
            int contentclass = default,
            bool isaggregated = default)
        {
            var incarnation =
                UniqueTimeSource
                    .GetUniqueTime();

            // The locator is sent both as UTF-8 bytes and as their SHA-256, so a null locator
            // throws here before any database call.
            var streamlocatorbinary =
                streamlocator
                    .ToUTF8();

            var locatordigest =
                streamlocatorbinary
                    .ToSHA256();

            db.PrepareProcedure("DORLERIA_P_StreamWrite");

            db.AddDateTimeParameter("Timestamp", incarnation);
            db.AddParameter("CollectionID", collectionid);
            db.AddParameter("RepositoryURI", repositoryuri);
            db.AddParameter("ContentKey", contentkey);
            db.AddParameter("ContentLength", contentlength);
            db.AddParameter("StreamLocator", streamlocatorbinary);
            db.AddParameter("LocatorDigest", locatordigest);
            db.AddParameter("ChangeSet", changesetid);
            db.AddParameter("ContentClass", contentclass);
            db.AddParameter("IsAggregated", isaggregated ? 1 : 0);

            return
                this.ExecuteRegistration(
                    db);
        }

        /// <summary>
        /// Sets DateTime2 explicitly so times keep full precision and a null value reaches the
        /// procedure as DBNull rather than being omitted.
        /// </summary>
        private IDbDataParameter AddDateTimeParameter(DbCommandContext db,
            string name, DateTime? value)
        {
            var p = db.AddParameter(name, null);

            p.DbType = DbType.DateTime2;

            p.Value =
                value is DateTime dt
                    ? dt
                    : DBNull.Value;

            return p;
        }

        public RegistrationResult ExecuteRegistration(DbCommandContext db)
        {
            Exception error = null;
            try
            {
                // Every registration procedure must return one record: column 0 tag, 1 ID, 2
                // disposition, and optionally 3 and 4 the incarnation and change times.
                using (var dr = db.Command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        var result =
                            new RegistrationResult()
                            {
                                Tag =
                                    dr.GetInt32(0),

                                ID =
                                    dr.GetInt32(1)
                            };

                        {
                            // but is it not really by design
                            // (confounding the failed state)
                            var disposition =
                                dr.IsDBNull(2)
                                    ? 0
                                    : dr.GetInt32(2);

                            result.Disposition =
                                (RegistrationDisposition) disposition;
                        }

                        // Times are read only when the record has at least five columns; otherwise
                        // they stay default.
                        if (5 <= dr.FieldCount)
                        {
                            result.IncarnationTime =
                                dr.GetDateTime(3);

                            result.ChangeTime =
                                dr.GetDateTime(4);
                        }

                        return result;
                    }
                    else
                    {
                        // Thrown inside the try so the failure is also handed to TraceSP.
                        throw
                            new InvalidOperationException(
                                $"E4183-06: DORLERIA procedure "
                                    + $"{db.Command.CommandText.Quote()} "
                                    + $"failed to deliver a result record.");
                    }
                }
            }
            catch (Exception exc)
            {
                // Kept so the finally block can trace the procedure with its error.
                error = exc;
                throw exc.PreserveStackTrace();
            }
            finally
            {
                // Traces every procedure call, successful or not.
                this.TraceSP(db, error);
            }
        }
    } // class DORLERIADatabaseWriter
} // namespace DORLERIA.Database
