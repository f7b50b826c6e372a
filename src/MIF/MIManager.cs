/*
 * Keeps a process-wide registry of objects implementing IMISource and answers management queries
 * by routing each one to the source named by the first path segment. Register and UnRegister
 * change the object-keyed entry table under one lock and then rebuild a second table keyed by each
 * entry's string key. QueryDispatch reads that string table. ProcessQuery runs for each incoming
 * QueryEvent. An empty path returns process details plus the "Sources" collection, "Sources" lists
 * the registered entries, and any other name forwards a nested query to the matching source, which
 * completes asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;

namespace MIF;

public class MIManager : MISourceBase
{
    public string ManagementDomainID { get; set; }

    public string ProgramName { get; set; }
    public string ProgramPackage { get; set; }
    public string ProgramVersion { get; set; }
    public IEnumerable<string> Sources => GetSourceNames();

    /// <summary>
    /// The lazily built singleton is the only instance, since the constructor is private.
    /// </summary>
    private static readonly Lazy<MIManager> _instance = new(() => new MIManager());
    private readonly object _syncroot = new();

    /// <summary>
    /// Entries keyed by the registered object itself, so registering the same object again finds
    /// its existing entry.
    /// </summary>
    private readonly Dictionary<object, SourceEntry> _entries;
    /// <summary>
    /// Derived lookup from each entry's Key to the entry, rebuilt by RecomputeIndex; query routing
    /// reads only this table.
    /// </summary>
    private Dictionary<string, SourceEntry> _sources;

    public static MIManager Instance => _instance.Value;

    private MIManager()
    {
        _entries = new Dictionary<object, SourceEntry>();
        _sources = new Dictionary<string, SourceEntry>();

        // Subscribes ProcessQuery to QueryEvent, so each query event reaching this source is
        // dispatched through this manager.
        AddHandler<QueryEvent>(ProcessQuery);

        RecomputeIndex();
    }

    protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(MIManager));

    public override string ToString() => GetType().Name;

    protected void Trace(string message) => Trace(ShowVerbose, message);

    protected void Trace(bool condition, string message)
    {
        if (condition)
        {
            Log.Create(LogSeverity.debug).WithHeader("[{0,-30}] {1}", this, message).Submit();
        }
    }

    /// <summary>
    /// Accepts only objects implementing IMISource. A second call for the same object changes only
    /// its key or tags. With no parameters it leaves the entry as it is and skips the rebuild.
    /// </summary>
    public void Register(object source, MISourceParameters parameters = null)
    {
        //
        // Check preconditions and patch if compliant.
        //
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (source is not IMISource)
        {
            throw new ArgumentException($"E4862-09: source [{source}] was not accepted.");
        }

        //
        // Register the source with the manager.
        //
        bool recompute = false;

        lock (_syncroot)
        {
            if (!_entries.TryGetValue(source, out var entry))
            {
                entry = new SourceEntry(source);
                _entries.Add(source, entry);

                Trace($"M4093-05: MI manager component [{source}] added.");

                recompute = true;
            }

            // Runs for both new and existing entries so re-registering can change the key or tags.
            // ApplyParameters reports a key or tag change, so the index follows either.
            recompute |= entry.ApplyParameters(parameters);

            if (recompute)
            {
                RecomputeIndex();
            }
        }
    }

    /// <summary>
    /// Removing an unknown source does nothing: no trace and no index rebuild.
    /// </summary>
    public void UnRegister(object source)
    {
        lock (_syncroot)
        {
            if (_entries.Remove(source))
            {
                Trace($"M4093-05: MI manager component [{source}] removed.");

                RecomputeIndex();
            }
        }
    }

    /// <summary>
    /// If dispatch throws, handled stays false and the event is completed with that exception, so
    /// the query still gets an answer. A path that is not accepted ends up here too.
    /// </summary>
    private void ProcessQuery(QueryEvent e)
    {
        bool handled = false;
        Exception exception = null;

        try
        {
            handled = QueryDispatch(e);
        }
        catch (Exception ex)
        {
            Warning(true, "W4861-04: dispatch failed: " + ex.Message, ex);
            exception = ex;
        }

        if (!handled)
        {
            e.Complete(exception);
        }
    }

    /// <summary>
    /// Called while holding _syncroot. When two entries share a key, the one enumerated later
    /// overwrites the earlier, so only one of them can be reached by name.
    /// </summary>
    private void RecomputeIndex()
    {
        _sources.Clear();

        foreach (var entry in _entries.Values)
        {
            _sources[entry.Key] = entry;
        }
    }

    /// <summary>
    /// Returns true once the event is completed or has been handed to a source. Unknown names
    /// throw, and ProcessQuery turns that into a failed completion.
    /// </summary>
    private bool QueryDispatch(QueryEvent e)
    {
        var analyzer = new MIQueryAnalyzer(e.Parameters);

        Trace(ShowIO, "M4109-03: MI ====> query  " + analyzer.Path.Quote(), e.Parameters.ToDebugString());

        // An empty path, for example the text "" parsed by MIQueryParser, describes the manager
        // itself: a process record set and the "Sources" collection.
        if (analyzer.NumberOfSegments == 0)
        {
            e.Result = CreateResult().WithRecordSet(GetProcessRS()).WithRecordSet(GetCollectionRS());
            e.Complete(null);

            return true;
        }

        else
        {
            string firstname = analyzer.Names.First();

            var query = analyzer.CreateNestedQuery();

            switch (firstname)
            {
                
                // This case is tested before the key lookup, so a source whose key is "Sources" is
                // not reached by name.
                case "Sources":
                {
                    e.Result = CreateResult().WithRecordSet(GetSourcesRS());
                    e.Complete(null);

                    break;
                }

                default:
                {        
                    // Read under the lock, as Register and UnRegister rebuild this dictionary
                    // under it.
                    SourceEntry entry;

                    lock (_syncroot)
                    {
                        _sources.TryGetValue(firstname, out entry);
                    }

                    if (entry != null)
                    {
                        // QueryComplete runs only after the source's task ends, while this method
                        // has already returned true.
                        QuerySource(entry, query).ContinueWith(t => QueryComplete(e, t, firstname));
                        break;
                    }

                    throw new ArgumentException($"E4109-04: MI manager path {firstname.Quote()} was not accepted.");
                }
            }

            return true;
        }
    }
    
    /// <summary>
    /// Queries every entry at once; if any query faults, the "Sources" result is returned with no
    /// nested results at all.
    /// </summary>
    private Task<MIResult> QuerySources(MIQuery query)
    {
        var queries = GetEntries().Select(s => QuerySource(s, query)).ToArray();

        return Task.WhenAll(queries).ContinueWith(t =>
        {
            var r = CreateResult("Sources");

            if (t.Exception == null)
            {
                r = r.WithNestedResults(t.Result);
            }

            return r;
        });
    }

    /// <summary>
    /// Awaits the source's own query; an entry whose object is not IMISource yields a result
    /// carrying only an error message.
    /// </summary>
    private async Task<MIResult> QuerySource(SourceEntry entry, MIQuery query)
    {
        return entry.Source is IMISource source
                ? await source.Query(query)
                : CreateResult().WithErrorMessage(
                    $"W4097-24: source [{entry?.ToString()}] was not supported.");
    }

    /// <summary>
    /// Snapshot of the current process at call time; GC.GetTotalMemory(false) reports memory
    /// without forcing a collection.
    /// </summary>
    private MIRecordSet GetProcessRS()
    {
        var process = new MIProcess
        {
            ProcessIdentifier = Process.GetCurrentProcess().Id,
            DomainName = Environment.UserDomainName,
            UserName = Environment.UserName,
            GCMemory = GC.GetTotalMemory(false),
            CommandLine = Environment.CommandLine,
            EntryAssembly = Assembly.GetEntryAssembly()?.Location,
            Implementation = GetType().AssemblyQualifiedName
        };

        var result = MIRecordSetFactory.CreateSelf(process);

        return result;
    }

    private MIRecordSet GetCollectionRS()
    {
        var result = MIRecordSetFactory.CreateCollection(new MICollection("Sources"));

        return result;
    }

    private MIRecordSet GetSourcesRS()
    {
        var result = MIRecordSetFactory.Create("Sources", GetEntries().Select(ConvertEntry), MIRecordSetFlags.None);

        return result;
    }

    private SourceEntry LookupSource(string key)
    {
        SourceEntry entry;

        lock (_syncroot)
        {
            if (!_sources.TryGetValue(key, out entry))
            {
                throw new System.IO.FileNotFoundException($"E4096-10: MI source {key.Quote()} was not found.");
            }
        }

        return entry;
    }

    private MIComponent ConvertEntry(SourceEntry argument)
    {
        return new MIComponent
        {
            Key = argument.Key,
            TypeIdentifier = argument.Source.GetType().AssemblyQualifiedName,
            Tags = argument.Tags?.ToList()
        };
    }

    /// <summary>
    /// Default key such as "Cache-12345": the type's simple name, a dash and the object's hash
    /// code.
    /// </summary>
    private static string DeriveComponentKey(object source)
    {
        return source.GetType().Name + "-" + source.GetHashCode();
    }

    /// <summary>
    /// Copies under the lock so callers can enumerate without holding it while Register or
    /// UnRegister change the table.
    /// </summary>
    private IEnumerable<SourceEntry> GetEntries()
    {
        lock (_syncroot)
        {
            return _entries.Values.ToList();
        }
    }

    private IEnumerable<string> GetSourceNames()
    {
        lock (_syncroot)
        {
            return _sources.Keys.ToList();
        }
    }

    /// <summary>
    /// Holds one registered object with its key and optional tags; the key may be given explicitly
    /// or derived from the object.
    /// </summary>
    private class SourceEntry
    {
        private readonly Lazy<string> _key;
        private string _givenkey;

        /// <summary>
        /// An explicit key wins; otherwise the derived key is computed once on first read and
        /// reused.
        /// </summary>
        public string Key => _givenkey ?? _key.Value;
        public object Source { get; }
        public HashSet<string> Tags { get; private set; }

        public SourceEntry(object source)
        {
            Source = source;

            _key = new Lazy<string>(() => DeriveComponentKey(Source));
        }

        /// <summary>
        /// Returns true when the key or the tags changed, which tells Register to rebuild the
        /// index; null parameters change nothing.
        /// </summary>
        public bool ApplyParameters(MISourceParameters parameters = null)
        {
            bool result = false;

            if (parameters != null)
            {
                // A null incoming key clears the explicit key, so Key falls back to the derived
                // one.
                if (_givenkey != parameters?.Key)
                {
                    _givenkey = parameters.Key;
                    result = true;
                }

                var incomingtags = parameters?.Tags;

                // Non-empty tags replace the previous set and always report a change, even if the
                // tags are identical.
                if (incomingtags is { Count: > 0 })
                {
                    Tags?.Clear();
                    Tags ??= new HashSet<string>();

                    foreach (var tag in incomingtags)
                        Tags.Add(tag);

                    result = true;
                }
                else
                {
                    // Empty or missing tags clear the set, reporting a change only if tags were
                    // present before.
                    result |= Tags != null;

                    Tags = null;
                }
            }

            return result;
        }
    }
}
