using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Common;
using Common.Data;
using Security;
using Security.Context;
using DORLERIA.Changes;
using DORLERIA.Content.Streams;
using DORLERIA.Database.Abstract;
using DORLERIA.Database.Results;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Security;
using DORLERIA.Serialization;
using DORLERIA.Content;

namespace DORLERIA.Database
{
    /// <summary>
    /// A database namespace implements read and write operations
    /// with a relational back-end.
    /// </summary>
    /// <remarks>
    /// Derivatives are expected to supply a connection source,
    /// as well as a user name.
    /// </remarks>
    public abstract class DB4183Namespace
        : AONDBObject,
        INamespaceWithSecurity,
        INamespaceWithDatabase
    {
        /// <summary>
        /// Contains the read-write logic for importing (or exporting)
        /// stream-content through the database connected repository.
        /// </summary>
        /// <seealso cref="ProgressReporter"/>
        protected class TransferContext
        {
            /// <summary>
            /// Gets the reference to the content-bearing change object.
            /// </summary>
            public Change Change
                { get; }

            /// <summary>
            /// Gets a reference to the original content of the object.
            /// </summary>
            public IStreamContent OriginalContent
                { get; }

            /// <summary>
            /// Gets a reference to the content handle that was obtained
            /// during the transfer.
            /// </summary>
            public IStreamContent StoredContent
                { get; private set; }

            /// <summary>
            /// Bootstrap operation for instances of this type.
            /// </summary>
            /// <param name="change">
            /// a reference to the content-bearing change object
            /// </param>
            /// <param name="originalcontent">
            /// a reference to the content the object source,
            /// which is required for instances of this type
            /// </param>
            public TransferContext(
                Change change,
                IStreamContent originalcontent)
            {
                // May be null; only the original content is required.
                this.Change =
                    change;

                this.OriginalContent =
                    originalcontent
                        ?? throw new ArgumentNullException();
            }

            /// <summary>
            /// Updates context state when the transfer is complete.
            /// </summary>
            /// <param name="storedcontent">
            /// a reference to the content that was stored to complete
            /// the content transfer.
            /// </param>
            public void SetCompleted(IStreamContent storedcontent)
            {
                this.StoredContent =
                    storedcontent;

                // Replaces the change's content, so after completion the change points at the
                // stored copy.
                this.Change
                    .WithContent(
                        storedcontent);
            }
        } // class DB4183Namespace.TransferContext

        /// <summary>
        /// Represents a progress report context that reports the start
        /// and the end of an operation.
        /// </summary>
        protected class ProgressReporter
            : IDisposable
        {
            /// <summary>
            /// Holds the seed for the unique operation identifiers.
            /// </summary>
            private static long _opidseed;

            /// <summary>
            /// Gets a private reference to the enclosing instance.
            /// </summary>
            private DB4183Namespace Parent
                { get; }

            /// <inheritdoc cref="Parent"/>
            public ProgressReportEventHandler Handler
                => this.Parent.Progress;

            /// <summary>
            /// Gets the unique operation identifier.
            /// </summary>
            public int ID
                { get; }

            /// <summary>
            /// Gets a new unique identifier to related progress report events.
            /// </summary>
            public long OperationID
                { get; }

            /// <summary>
            /// Bootstrap the progress report wrapper.
            /// </summary>
            /// <param name="parent">the namespace on-behalf progress is reported</param>
            /// <param name="label">the progress report banner, e.g. "write"</param>
            public ProgressReporter(DB4183Namespace parent, string label)
            {
                this.Parent = parent;
                // Shared across all instances and threads; Interlocked keeps the identifiers
                // unique, starting at 1.
                this.OperationID = System.Threading.Interlocked
                        .Increment(ref _opidseed);

                // The start event is raised in the constructor, so creating a reporter is itself
                // the report; Dispose must be called exactly once to pair it.
                this.Handler?.Invoke(
                    this.Parent,
                    ProgressReportEventArgs.Start(
                        this.OperationID,
                        label));
            }

            /// <inheritdoc cref="IDisposable.Dispose"/>
            public void Dispose()
            {
                this.Handler?.Invoke(
                    this.Parent,
                    ProgressReportEventArgs.Stop(
                        this.OperationID));
            }
        } // class DB4183Namespace.ProgressReporter

        /// <summary>
        /// Derived from URI, so it is fixed once the instance is built.
        /// </summary>
        public string Label
            => "R4188-05:" + this.URI;

        /// <summary>
        /// Gets a database connection to perform the operations.
        /// </summary>
        /// <returns>a connection to the database</returns>
        public abstract IDbConnection GetConnection();

        public abstract Stream GetContent(IStreamContent argument);

        /// <summary>
        /// Gets a reference to the writable content repository.
        /// </summary>
        public IStreamRepository Repository
             => this._repository.Value;

        /// <see cref="Repository"/>
        object INamespaceWithRepository.Repository
            => this.Repository;

        /// <inheritdoc cref="INamespaceWithURI.URI"/>
        public string URI
            { get; }

        /// <summary>
        /// Gets the name of the user account that is to accept
        /// requests against the backing database.
        /// </summary>
        /// <remarks>
        /// The user account is expected to be in a role with
        /// write access to the database content.
        /// </remarks>
        public string UserName
              => this.Security?.UserName;

        /// <summary>
        /// Gets a reference to the virtual security context that
        /// governs the users's access to the content namespace.
        /// </summary>
        /// <seealso cref="DORLERIA.Security.VirtualSecurity"/>
        public virtual ISecurityContext Security
            => null;

        /// <summary>
        /// Gets a reference to the lazy-loaded stream content repository.
        /// </summary>
        private readonly Lazy<IStreamRepository>
            _repository;

        /// <inheritdoc cref="Repository"/>
        /// <remarks>
        /// This property is called on behalf of the Repository when
        /// the instance was constructed.
        /// </remarks>
        protected virtual IStreamRepository ValidateRepository()
        {
            // Runs lazily on first Repository read, after the derived constructor, so an override
            // may use derived state.
            return new AONDBCacheRepository(
                this.GetConnection);
        }

        /// <inheritdoc cref="INamespaceWithProgress.Progress"/>
        public event ProgressReportEventHandler Progress;

        /// <summary>
        /// Binds a newly constructed namespace with the chosen URI.
        /// </summary>
        /// <param name="uri">the naming URI of the content namespace</param>
        public DB4183Namespace(string uri)
        {
            // Assigned before the lazy repository so an override of ValidateRepository can rely on
            // URI.
            this.URI =
                uri
                    ?? throw new ArgumentNullException(nameof(uri));

            this._repository =
                new(this.ValidateRepository);
        }

        /// <summary>
        /// Gets a <c>bool</c> value that indicates if the traffic of
        /// reading and writing from the database is to be logged.
        /// </summary>
        protected virtual bool ShowIO
            => ClassTrace.IsTraceEnabled(typeof(AONDBIOTraceFlag));

        /// <summary>
        /// Gets a <c>bool</c> value that indicates if reading result
        /// are logged to the trace console.
        /// </summary>
        protected virtual bool ShowReadResult
            => ClassTrace.IsTraceEnabled(typeof(AONDBReadTraceFlag));

        protected void TraceChangeSetIO(ChangeSet cset, Exception error, string message)
        {
            if (this.ShowIO)
            {
                Log
                    .Create(
                        error != null
                            ? LogSeverity.warning
                            : LogSeverity.pimp)

                    .WithHeader(
                        "[{0,-30}] {1}",
                        this,
                        message)

                    .WithData(
                        cset.ToDebugString())

                    .WithExceptionData(
                        error)

                    .WithFormattedData(
                        new
                        {
                            cset.Author,
                            cset.IsAggregate,
                            Repository = cset.Repository,
                            Origin = cset.Origin,
                            Source = cset.Source
                        })

                   .WithStackTrace()
                   .Submit();
            }
        }

        /// <summary>
        /// Setup collection for saving change-sets.
        /// </summary>
        public RegistrationResult Setup()
        {
            // The connection context is disposed after setup, so each setup uses its own
            // connection.
            using (var db = new DbCommandContext(this.GetConnection(), true))
            {
                return
                    this.CreateWriter()
                        .SetupCollection(
                            db,
                            this.URI);
            }
        }

        public ChangeSet Read(ReadOptions query = null)
        {
            ChangeSet cset = default;

            // Copies the options, so adjusting depth below never changes the caller's object.
            query = new ReadOptions(query);

            // normalization
            bool includeroot, rootonly;

            query.Path =
                query.Path
                    ?? new string[0];

            // fine tuning
            query =
                this.AdjustQuery(
                    query,
                    out includeroot,
                    out rootonly);


            // always ~ pre-read callback
            query = this.OnReadBefore(query);

            // A depth limit of zero on a root read asks for the synthetic root alone, so the
            // database is not queried.
            if (!rootonly)
            {
                using (var db = new DbCommandContext(this.GetConnection(), true))
                {
                    cset =
                        new DORLERIADatabaseReader()
                            .WithRepositoryResolver(
                                this.ResolveRepository)
                            .Read(db, this.URI, query);
                }
            }

            // always ~ fix collection root
            if (includeroot)
            {
                // P5089-04: This synthetic root should not be necessary, but it
                //  is required now because the manually selected collection root
                //  is a child of the implicit 'registration' location.
                var rootname =
                    query.CollectionName ?? "$";

                // this will produce:
                //      <root ID="$" kind="root" />
                var nsroot =
                    ChangeSetFactory
                        .Change(
                            rootname,
                            new ChangeRadical(Template.root))

                            // ** inject the change items found in the
                            //  read result
                            .WithElements(
                                cset?.Elements);

                // rewrap the collection root
                cset =
                    ChangeSetFactory
                        .CreateChangeSet()
                            .WithElement(
                                nsroot);
            }

            // always ~ post-read callback
            cset = this.OnReadAfter(cset);

            // If rootonly is set but includeroot is not, cset stays null here unless OnReadAfter
            // supplies one.
            this.Trace(this.ShowReadResult,
                $"M4185-09: C-READ changeset read result:", cset.ToDebugString());

            return cset;
        }

        /// <summary>
        /// A new writer per call, so its OriginalRepository setting never carries over to another
        /// write.
        /// </summary>
        private DORLERIADatabaseWriter CreateWriter()
            => new()
                {
                    UserName = this.UserName,
                    DefaultRepository =
                        this.Repository as IRepository
                };

        /// <inheritdoc cref="INamespaceIO.Write(ChangeSet, WriteOptions)"/>
        /// <remarks>
        /// This method delegates repository resolution to the configured
        /// database namespace.
        /// </remarks>
        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
        {
            // Collects every pinned stream so the finally block can unpin all of them, even on
            // failure.
            var transferlist =
                new List<TransferContext>();

            // pre-register
            // - sequential for now
            var reporting =
                new ProgressReporter(this, "write");

            // Declared outside the try only for scope; it is not used after an error.
            DORLERIADatabaseWriter writer;
            Exception lasterror = default;

            this.Trace(this.ShowIO, LogSeverity.pimp,
                $"M4967-03: DORLERIA write change-set "
                    + $"[{cset.ID}]"
                    + (cset.IsAggregate ? " aggregate" : "") + " ...",
                    cset.ToDebugString(), Log.GetStackTrace());

            try
            {
                writer =
                    this.CreateWriter();

                writer.OriginalRepository =
                    options?.Origin as IRepository;

                // A change-set without time gets the current time, so change items can fall back
                // to it.
                cset =
                    (cset.ChangeTime.HasValue ? cset
                        : cset.WithChangeTimeRightNow())

                            .WithRepository(
                                writer.OriginalRepository);

                // compile optional attributes
                var security =
                    this.Security;

                // Only fills a missing author; an explicit author is kept.
                if (null != security && null == cset.Author)
                {
                    cset =
                        cset.WithAuthor(
                            security.UserName);
                }

                // Collection is kept apart from transfer so all content is pinned and digested
                // before any is written.
                cset.Filter(e =>
                {
                    if (this.TryTransferRequired(
                            e.Change) is TransferContext tc)
                    {
                        transferlist.Add(tc);
                    }
                    return true;
                }, false);

                // eagerly transfer required content
                foreach (var tc in transferlist)
                {
                    // Content is written before the change-set so every change registered later
                    // already carries its stored digest.
                    this.WriteContent(tc);
                }

                // transfer a stream as the change-set:
                using (var db = new DbCommandContext(this.GetConnection(), true))
                {
                    cset =
                        writer.Write(
                            db,
                            this.URI,
                            cset);
                }

                // Needs the CollectionID and UserContext set by writer.Write, so it must follow
                // it.
                this.WriteChangeSet(cset, writer.OriginalRepository);

                this.OnChangeSetInserted(cset);
            }
            catch (Exception exc)
            {
                lasterror = exc;
                throw exc.PreserveStackTrace();
            }
            finally
            {
                foreach (var tc in transferlist)
                {
                    // Unpins every pinned stream whether the write succeeded or failed.
                    tc.OriginalContent.UnPin(this);
                }

                this.TraceChangeSetIO(cset, lasterror,
                    $"M4264-16: DORLERIA write change-set "
                        + $"[{cset.ID}]"
                        + (cset.IsAggregate ? " aggregate" : "")
                        + (null == lasterror
                            ? ":" : $": {lasterror.Message}"));

                // Disposed in finally so the stop event always pairs the start event.
                reporting.Dispose();
            }

            return cset;
        }

        /// <InheritDoc cref="DORLERIADatabaseReader.RepositoryResolver"/>
        /// <remarks>
        /// This method is not dynamic.
        /// </remarks>
        protected virtual object ResolveRepository(string uri)
        {
            // Only null and "." resolve; any other repository URI throws.
            if (null == uri || "." == uri)
            {
                return this.Repository;
            }
            throw
                new NotSupportedException(
                    $"R4188-04: TODO: select repository by URI.");
        }

        /// <summary>
        /// Applies a callback before the read operation begins.
        /// </summary>
        /// <param name="query">the original read query</param>
        /// <returns>the adapted query</returns>
        protected virtual ReadOptions OnReadBefore(ReadOptions query)
            => query;

        /// <summary>
        /// Applies a callback that is to adapt the read result after the
        /// read has been completed.
        /// </summary>
        /// <param name="cset">the read result before the callback</param>
        /// <returns>the adapted read result</returns>
        protected virtual ChangeSet OnReadAfter(ChangeSet cset)
            => cset;

        /// <summary>
        /// Applies a callback after the change-set was inserted.
        /// </summary>
        /// <param name="cset">a reference to the inserted change-set</param>
        /// <remarks>
        /// This callback is intended for derivatives to perform actions
        /// after the write has been completed.  Things that derivatives are
        /// intended to do in this callback include side-band notification,
        /// trigger propagation, etc.
        /// </remarks>
        protected virtual void OnChangeSetInserted(ChangeSet cset)
        {
            // DO NOTHING
        }

        /// <summary>
        /// The root counts as one level, so a depth limit is reduced by one for the children; at
        /// zero only the root is returned.
        /// </summary>
        private ReadOptions AdjustQuery(
            ReadOptions query,
            out bool includeroot,
            out bool rootonly)
        {
            // Read sets the path on its copy of the query before this call; a null query path fails
            // here.
            Check(query.Path != null);

            rootonly =
                false;

            includeroot =
                0 == query.Path.Length
                    && query.IncludeSelf;

            if (includeroot && query.MaximumDepth.HasValue)
            {
                if (0 < query.MaximumDepth.Value)
                {
                    query.MaximumDepth =
                        query.MaximumDepth - 1;
                }
                else
                {
                    rootonly =
                        true;
                }
            }

            return query;
        }

        private TransferContext TryTransferRequired(Change change)
        {
            TransferContext tc =
                null;

            if (change.Content is IStreamContent sc)
            {
                // Content with both a selected repository and a source is treated as stored and is
                // not pinned or transferred.
                if (!this.IsAlreadyStored(sc))
                {
                    // Pinned before the digest so the stream stays available until it is written;
                    // Write unpins it.
                    sc.Pin(this);
                    sc.CalculateDigest();
                    tc = new(change, sc);
                }
            }

            return tc;
        }

        private bool IsAlreadyStored(IStreamContent sc)
        {
             return null != sc.SelectedRepository
                 && null != sc.Source;
        }

        private void WriteContent(TransferContext tc)
        {
            IStreamContent sc;

            var scorig = tc.OriginalContent;

            this.Trace(this.ShowWrite,
                $"M4928-11: DORLERIA database WRITE content "
                    + $"[{scorig}] ...");

            // Aggregated content is kept as is; static content is rewrapped; everything else is
            // copied into the repository.
            if (scorig.IsAggregated)
            {
                sc = scorig;
            }
            else if (scorig is IStaticStreamContent scstatic)
            {
                // promote static content back into
                // the database
                sc = new StaticStreamContent(scstatic);
            }
            else
            {
                sc = this.WriteDynamicContent(tc.OriginalContent);
            }

            sc.SetSelectedRepository(this.Repository);
            tc.SetCompleted(sc);
        }

        protected virtual IStreamContent WriteDynamicContent(
                IStreamContent argument)
        {
            using (Stream datastream =
                this.GetContent(argument))
            {
                // The key returned by Put is the digest the database stored, and it also forms the
                // locator.
                var contentkey =
                    Repository.Put(
                        datastream);

                var dynamicoutput =
                    new StaticStreamContent(
                            contentkey,
                            argument.FileSize,
                        "d " + contentkey.ToBase32(),
                        false);

                return dynamicoutput;
            }
        }

        protected virtual void WriteChangeSet(ChangeSet cset,
            IRepository repository)
        {
            // W5016-30: use the repository that was specified, or default ...
            repository = repository ?? this.Repository as IRepository;

            // Compared by reference, so an equal but different repository object still warns.
            if ((object) repository != this.Repository)
            {
                this.Warning(this.Verbose,
                    $"W5016-03: write change-set "
                        + $"using non-default repository "
                        + $"{repository.Location.Quote()}:",
                    new
                    {
                        Repository.Location,
                        cset.Source,
                        cset.Origin,
                        cset.ID
                    }
                    .ToDebugString(),
                        Log.GetStackTrace());
            }

            // The serialized change-set is stored as content, then registered with class 1 against
            // the change-set ID from the write.
            using (var ms = new MemoryStream())
            {
                new XmlChangeSetSerializer().Write(
                    cset, ms);

                var temporary =
                    new AdHocStreamContent(
                        ms, false);

                // generate a completed form
                var completed =
                    this.WriteDynamicContent(
                        temporary);

                // register the resource with the content database
                using (var db = new DbCommandContext(
                    this.GetConnection(), true))
                {
                    this.CreateWriter()
                        .RegisterContent(
                            db,
                            completed.OriginalDigest,
                            completed.Source,
                            cset.CollectionID,
                            ".",
                            completed.FileSize.GetValueOrDefault(),
                            (int) cset.UserContext,
                            1, // ChangeSet.Class
                            cset.IsAggregate);
                }
            }
        }
    } // class DB4183Namespace
} // namespace DORLERIA.Database
