/*
 * Reads one collection's changes out of the DORLERIA database and returns them as a ChangeSet
 * tree. Read first turns ReadOptions into stored-procedure parameters with TranslateQuery.
 * CanTraverse then checks level by level that the requested path exists, and the collection's
 * repository bindings are loaded. After that, each DORLERIA_P_CollectionRead row passes through
 * ReadChangeRecord and the stack logic. Leaf rows become Change objects through ParseChange. Their
 * stream content is built from the row's digest and locator and tied to a repository object from
 * the resolver set by WithRepositoryResolver, so that resolver has to be in place before Read
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Common;
using Common.Data;
using Common.Collections;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Database.Abstract;
using DORLERIA.Database.Results;
using DORLERIA.Extensions;
using DORLERIA.Content.Streams;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;

namespace DORLERIA.Database
{
    /// <summary>
    /// Rebuilds a ChangeSet tree from the flat, path-ordered rows of DORLERIA_P_CollectionRead,
    /// keeping a stack of open containers so each row only needs comparing with the previous path.
    /// </summary>
    public class DORLERIADatabaseReader : AONDBObject
    {
        /// <summary>
        /// Maps a repository URI from a row to a repository object for stream content. It is only
        /// set through WithRepositoryResolver and is called without a null check in
        /// AssociateRepository.
        /// </summary>
        protected Func<string, object> RepositoryResolver { get; private set; }

        public DORLERIADatabaseReader()
        { }

        /// <summary>
        /// Row tracing is on when the AONDBReadTraceFlag class trace is enabled; subclasses may
        /// override this.
        /// </summary>
        protected virtual bool ShowReading => ClassTrace.IsTraceEnabled(typeof(AONDBReadTraceFlag));

        /// <summary>
        /// Together with Verbose and ShowReading, this decides whether the finished read is logged
        /// as a debug entry.
        /// </summary>
        protected virtual bool ShowReadSQL => false;

        private void TraceRecord(ChangeRecord record, string kind, object data)
        {
            // The line holds container time, incarnation and change time in round-trip ("O")
            // format, then the kind padded to 12 characters, then the item path.
            Trace(ShowReading, "M4298-10: DORLERIA database READ " + kind + " " + record.ContainerTime.ToString("O") + " " + record.Incarnation.ToString("O") + " " + record.ChangeTime.ToString("O") + " " + record.Kind.ToString().PadRight(12) + " " + record.ItemPath?.ToPath(), data);
        }

        /// <summary>
        /// Returns this instance so the resolver can be set fluently before calling Read.
        /// </summary>
        public DORLERIADatabaseReader WithRepositoryResolver(Func<string, object> resolver)
        {
            RepositoryResolver = resolver;
            return this;
        }

        /// <summary>
        /// Returns an empty ChangeSet, with no bindings, when CanTraverse finds a missing level of
        /// the requested path. A null query is read with default ReadOptions.
        /// </summary>
        public ChangeSet Read(DbCommandContext db, string colluri, ReadOptions query)
        {
            ChangeSet cset = null;

            query = query ?? new ReadOptions();
            // TranslateQuery repeats this null default on its own, so it also works when called
            // with null.
            var qp = TranslateQuery(query);
            cset = ChangeSetFactory.CreateChangeSet();

            if (CanTraverse(db, qp, colluri))
            {
                // Stays null when the collection has no binding rows.
                cset.BindingSource = ReadRepositoryBindings(db, colluri);

                db.PrepareProcedure("DORLERIA_P_CollectionRead");
                db.AddParameter("CollectionURI", colluri);
                db.AddParameter("ItemPathPrefix", qp.ItemPathPrefix);
                db.AddParameter("IncludeDeleted", qp.IncludeDeleted);
                db.AddParameter("MinDepth", qp.MinDepth);
                db.AddParameter("MaxDepth", qp.MaxDepth);
                db.AddParameter("TrimLength", qp.TrimLength);
                TraceSP(ShowReading, db, null, "(" + colluri + ", " + qp.ItemPathPrefix + ")");

                // Rows must come back sorted by item path, so that each row only needs comparing
                // with the path currently held in the stack.
                using (var reader = db.Command.ExecuteReader())
                {
                    // NOTE: 'prefix' property of ChangeSet objects (returned by "Write") is not restored in this reader!

                    var stack = new List<StackEntry>(); // N.B.: list used as tail-mutable stack
                    // Entry 0 is always the root ChangeSet. It is never cut off, so item path
                    // position i lines up with stack position i + 1.
                    stack.Add(new ChangeSetEntry(cset)); // separator leftmost root container
                    // The stack is kept across result sets, so a later result set goes on
                    // extending the same tree.
                    do
                    {
                        while (reader.Read())
                        {
                            var record = ReadChangeRecord(reader);

                            TraceRecord(record, "|", record.ToDebugString());

                            // M7240-11 Insert SQL reader output rows onto a change tree container (ChangeSet or Change)

                            int recordlength = record.ItemPath.Count;
                            // A row whose path column is NULL yields an empty path (see ReadPath)
                            // and fails here.
                            Check(0 < recordlength);

                            // Calculate largest number (zero to path.Length) of common names between last row and this row:

                            int common;
                            // Example: stack [$, A, B] and row path [A, C]. A matches stack[1], so
                            // common becomes 1. C differs from stack[2], so the loop stops with
                            // common = 1.
                            for (common = 0; common < recordlength && (1 + common) < stack.Count; common++)
                            {
                                if (record.ItemPath[common] != stack[1 + common].Name) // skip leftmost root container name "$" (in 'stack') and "" (in 'record.ItemPath')
                                {
                                    break;
                                }
                            }
                            Check(common <= recordlength);

                            // The row's parent must already be on the stack. Example: stack [$, A]
                            // and row [A, B, D] give common = 1, and 1 + 1 < 3, so the row is
                            // dropped because B was never opened.
                            if (common + 1 < recordlength)
                            {
                                continue; // skip non-leaf records
                            }

                            // Remove non-common trailing (tail) elements from the stack:

                            stack = stack.Take(1 + common).ToList();
                            // After the cut, the last entry is the deepest container shared with
                            // the row; for the [A, C] example that is A.
                            var entry = stack.Last();

                            // Reconstruct non-common leading (head) elements from the item path (if any)

                            if (common < recordlength) // e.g.: /A[B/]C/ ('A' is tail in stack with at least one common name: record.ItemPath has more)
                            {
                                // The new change record is deeper than anything the stack was able to account for

                                var change = entry.Container as Change;
                                // A parent Change of a different incarnation than the row's
                                // container time means the row belongs to another incarnation of
                                // that parent, so it is not attached.
                                if (change?.Incarnation != null && change.Incarnation != record.ContainerTime)
                                {
                                    // M7661-02 NOTE: this is not harmful, but also not useful
                                    // M9880-08 166317 artifact from skipping non-leaf records
                                    continue;
                                }

                                // The skip above leaves common equal to recordlength - 1 here. So
                                // addnames holds exactly the leaf name, and the loop below only
                                // calls ParseChange.
                                var addnames = record.ItemPath.Skip(common);
                                Change last = null;
                                var ancestorlist = new List<Change>(); // items in 'stack'
                                // Names are walked from the leaf back toward the root, so each
                                // ancestor wraps the one built before it. ancestorlist ends up in
                                // root-to-leaf order for pushing onto the stack.
                                foreach (var name in addnames.Reverse())
                                {
                                    if (last == null)
                                    {
                                        last = ParseChange(record, name, query.ContentSource);
                                    }
                                    else
                                    {
                                        last = last.PrependPath(name);
                                    }

                                    ancestorlist.Insert(0, last);
                                }

                                TraceRecord(record, "*", last.ToDebugString());

                                // The new change joins the shared container, and its entries
                                // become the new stack tail. In the [A, C] example the stack
                                // becomes [$, A, C].
                                entry.Container.AddElement(last);

                                foreach (var ancestor in ancestorlist)
                                {
                                    stack.Add(new ChangeEntry(ancestor)); // new tail in 'stack'
                                }
                                // The deepest new entry records the row's repository in its
                                // BindingSource.
                                stack.Last().AddRepository(record.RepositoryURI);
                            }
                            else // e.g.: /A/[A/]
                            {
                                // The new change record was completely accounted for in the stack

                                Check(query.IncludeHistory == false, "E4188-02: TODO: implement DORLERIA history reading.");

                                // The path is already open. A further row with the same
                                // incarnation and change time only adds another repository for
                                // that same change. Any other row at this path is ignored.
                                if (entry is ChangeEntry ci && ci.Change != null && ci.Change.Incarnation == record.Incarnation && ci.Change.ChangeTime == record.ChangeTime)
                                {
                                    entry.AddRepository(record.RepositoryURI);
                                }
                            }

                            // Invariant: the stack names after the root always spell the path of
                            // the row just handled.
                            Check(stack.Skip(1).Select(e => e.Name).ToPath() == record.ItemPath.ToPath());
                        }
                    }
                    while (reader.NextResult());
                }

                // Deleted changes still shape the tree while reading; when they were not asked
                // for, delete-kind entries are filtered out at the end.
                if (!query.IncludeDeleted)
                {
                    cset = cset.Filter(e => e.Change.Kind != Template.delete);
                }

                if (Verbose || ShowReading || ShowReadSQL)
                {
                    Log.CreateDebug()
                        .WithHeader("[" + ToString().PadRight(30) + "] M4184-10: DORLERIA collection SQL " + (colluri + "/" + qp.Path.ToPath()).Quote() + ":")
                        .WithFormattedData(query)
                        .WithData(db.ToDebugString())
                        .WithData(cset.ToDebugString())
                        .Submit();
                }
            }

            return cset;
        }

        /// <summary>
        /// Reads the locator in column 1 of every binding row in row order, and returns null rather
        /// than an empty set when there are no rows.
        /// </summary>
        private IEnumerable<string> ReadRepositoryBindings(DbCommandContext db, string colluri)
        {
            OrderedSet<string> results = null;
            db.PrepareProcedure("DORLERIA_P_CollectionBindings");
            db.AddParameter("CollectionURI", colluri);
            TraceSP(ShowReading, db, null, "(" + colluri + ")");
            using (var reader = db.Command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var locator = reader.ReadString(1);
                    results = results ?? new OrderedSet<string>();
                    results.Add(locator);
                }
            }
            return results;
        }

        /// <summary>
        /// Paths of zero or one name pass without any database query.
        /// </summary>
        private bool CanTraverse(DbCommandContext db, QueryParameters qp, string colluri)
        {
            bool result = true;

            // verify existence of collection and path from root, incrementally by levels of the path
            if (1 < qp.Path.Length)
            {
                // Each level is looked up with the container time returned for the level above it.
                // The first lookup starts from default(DateTime).
                var containertime = default(DateTime);
                // Example: path [A, B] checks the one-name prefix, then the full two-name path.
                // The full path is included, so the target itself must exist.
                foreach (int level in Enumerable.Range(1, qp.Path.Length))
                {
                    var fromroot = qp.Path.Take(level).ToPath();
                    db.PrepareProcedure("DORLERIA_P_CollectionTraverse");
                    db.AddParameter("CollectionURI", colluri);
                    db.AddDateTimeParameter("ContainerTime", containertime);
                    db.AddParameter("ItemPath", fromroot);
                    TraceSP(false, db, null, "(" + colluri + ", " + fromroot + ")");
                    using (var reader = db.Command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            containertime = reader.ReadDateTime(0);
                        }
                        else
                        {
                            // The first missing level stops the walk, and Read then returns an
                            // empty ChangeSet.
                            Warning(ShowWarnings, "B4967-11: traverse path " + fromroot.Quote() + " not found.", Log.GetStackTrace());
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Converts ReadOptions into the integer and string parameters that
        /// DORLERIA_P_CollectionRead takes.
        /// </summary>
        private QueryParameters TranslateQuery(ReadOptions options)
        {
            options = options ?? new ReadOptions();

            QueryParameters results = new QueryParameters();

            results.Path = options.Path ?? EmptyPath;
            // The prefix is the path's string form. TrimLength below is measured in characters of
            // this same form.
            results.ItemPathPrefix = results.Path.ToPath(); // construct a matching prefix (makes reconstruct code more consistent, needed for "thin-waist" aggregates)
            results.IncludeDeleted = options.IncludeDeleted ? 1 : 0;

            int props = results.Path.Length;
            // Example: Path [A, B] gives MinDepth 1 with IncludeSelf and 2 without it. An empty
            // path with IncludeSelf gives -1, which the next line raises to 0.
            results.MinDepth = options.IncludeSelf ? (props - 1) : props; // zero-based
            results.MinDepth = Math.Max(0, results.MinDepth);
            // With IncludeSelf, the trim stops before the last name, so the item named by the path
            // keeps its own name in results.
            results.TrimLength = (options.IncludeSelf ? results.Path.Take(results.MinDepth).ToPath().Length : results.Path.ToPath().Length);

            int depth = (options.MaximumDepth ?? int.MaxValue);
            // Example: no MaximumDepth, Path [A, B] and IncludeSelf give MaxDepth 1 + 256 = 257.
            // The cap keeps MinDepth + depth from overflowing int.
            depth = Math.Min(depth, 256); // for obvious overflow prevention
            results.MaxDepth = results.MinDepth + depth;

            return results;
        }

        /// <summary>
        /// Maps one result row to a ChangeRecord by fixed column index: 1 path, 2 kind, 3
        /// incarnation, 4 change time, 10 container time and 11 RTS, among others. Depth, container
        /// time and the aggregate flag may read as zero.
        /// </summary>
        public static ChangeRecord ReadChangeRecord(IDataReader reader)
        {
            // Column order must match the result set of DORLERIA_P_CollectionRead; columns 5, 6, 7
            // and 9 may be NULL.
            var change = new ChangeRecord()
            {
                Kind = ReadKind(reader, 2),
                ItemPath = ReadPath(reader, 1).ToList(),
                Incarnation = reader.ReadDateTime(3),
                ChangeTime = reader.ReadDateTime(4),
                OriginalDigest = (reader.IsDBNull(5) ? null : reader.ReadBinary(5)),

                RepositoryURI = (reader.IsDBNull(6) ? null :
                    reader.ReadString(6)),
                StreamLocator = (reader.IsDBNull(7) ? null :
                    reader.ReadBinary(7)),

                Author = reader.ReadString(8),
                FileSize = (reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9)),
                ContainerTime = reader.ReadDateTime(10, allowzero: true),
                RTS = reader.ReadDateTime(11),
                Depth = reader.ReadInt32(12, allowzero: true),
                IsAggregated = reader.ReadInt32(13, allowzero: true) != 0,
            };

            return change;
        }

        private static Template ReadKind(IDataReader reader, int colindex)
        {
            // A NULL kind becomes the Template value 0.
            return (Template)(reader.IsDBNull(colindex) ? 0 : reader.ReadInt32(2));
        }

        private static IEnumerable<string> ReadPath(IDataReader reader, int colindex)
        {
            // A NULL path becomes an empty sequence rather than null.
            return reader.IsDBNull(colindex) ? new string[0] : PathBuilder.Parse(reader.ReadString(colindex));
        }

        private Change ParseChange(ChangeRecord record, string name, IDynamicContentSource source)
        {
            IStreamContent content = null;
            // Content is attached only when the row has a digest and its locator yields content.
            // Otherwise the change carries no content.
            if (record.OriginalDigest != null && ParseStreamLocator(record, source) is IStreamContent obj)
            {
                content = AssociateRepository(obj, record.RepositoryURI);
            }

            Change result = ParseChange(record, name, content);
            return result;
        }

        public static Change ParseChange(ChangeRecord record, string name, IStreamContent content)
        {
            // RTS is stored as DateTime ticks. Kind, incarnation, change time and author come
            // straight from the record.
            var change = new ChangeRadical(record.Kind, record.Incarnation, record.ChangeTime, content: content, author: record.Author, rts: record.RTS.Ticks);

            Change result = ChangeSetFactory.Change(name, change);
            return result;
        }

        private IStreamContent AssociateRepository(IStreamContent content, string uri)
        {
            // Throws if no resolver was set. A null repository leaves the content without a
            // selected repository.
            var repo = RepositoryResolver(uri);
            if (repo != null)
            {
                content.SetSelectedRepository(repo);
            }
            return content;
        }

        /// <summary>
        /// Works with any ChangeRecord, whether read from a row or built by hand.
        /// </summary>
        public static IStreamContent ParseStreamLocator(ChangeRecord record, IDynamicContentSource source = null) // record may be a 'record' easy-mode object, or one produced by reader
        {
            return ParseStreamLocator(record.OriginalDigest, record.FileSize, record.StreamLocator, record.IsAggregated, source);
        }

        public static IStreamContent ParseStreamLocator(byte[] digest, long? filesize, byte[] locator, bool isaggregate, IDynamicContentSource source) // pass the constituent parts
        {
            IStreamContent content = null;
            if (locator != null)
            {
                // The locator bytes are decoded as UTF-8 into the string given to
                // StaticStreamContent. A null locator yields null content.
                var cstring = Encoding.UTF8.GetString(locator);
                content = new StaticStreamContent(digest, filesize, cstring, isaggregate).WithContentSource(source);
            }

            return content;
        }

        /// <summary>
        /// One open container on the reader's stack. Name is the value compared against item path
        /// names, and Container is where child changes are added.
        /// </summary>
        private abstract class StackEntry
        {
            public IChangeContainer Container { get; private set; }

            public readonly string Name;

            /// <summary>
            /// True when the container is a Change whose Kind is Template.delete. The root ChangeSet
            /// falls back to Template.any.
            /// </summary>
            public bool IsDeleted => ((Container as Change)?.Kind ?? Template.any) == Template.delete;

            public StackEntry(IChangeContainer cset, string name)
            {
                this.Container = cset;
                this.Name = name;
            }

            public override string ToString()
            {
                return GetType().Name + $"({Name})";
            }

            /// <summary>
            /// "." marks the local repository and is never recorded. The BindingSource is created
            /// on first use; a BindingSource of any other type is only warned about and left
            /// unchanged.
            /// </summary>
            public void AddRepository(string argument)
            {
                // Maintain the ubiquitous BindingSource (list of repositories) in containers

                if (argument != ".") // "." used as the entry for local repository
                {
                    if (Container.BindingSource == null)
                    {
                        Container.BindingSource = new OrderedSet<string>();
                    }

                    if (Container.BindingSource is OrderedSet<string> orderedset)
                    {
                        orderedset.Add(argument);
                    }
                    else
                    {
                        Log.Warning("W5016-06: container binding source [" + Container.BindingSource?.ToString() + "] not supported.");
                    }
                }
            }
        }

        /// <summary>
        /// Integer flags and depths are passed to the stored procedure as plain ints, with
        /// IncludeDeleted as 0 or 1.
        /// </summary>
        private class QueryParameters
        {
            public string[] Path;
            public string ItemPathPrefix;
            public int IncludeDeleted = 0;
            public int MinDepth = 0;
            public int MaxDepth = 0;
            public int TrimLength = 0;
        }

        private class ChangeSetEntry : StackEntry
        {
            /// <summary>
            /// The root is named "$". Its name is never compared, because matching starts at stack
            /// position 1.
            /// </summary>
            public ChangeSetEntry(ChangeSet cset) : base(cset, "$") { }
        }

        private class ChangeEntry : StackEntry
        {
            /// <summary>
            /// Kept typed, so the same-change check in Read can compare incarnation and change time
            /// without a cast.
            /// </summary>
            public Change Change { get; }

            public ChangeEntry(Change change) : base(change, change.Name)
            {
                this.Change = change;
            }
        }
    }
}
