using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BRIVOTEC.Contingent
{
    /// <summary>
    /// Manifest cache manages a cache of <see cref="ContingentManifest4776"/> objects that have been loaded 
    /// from a XML documents. This class manages a local cache of objects, and it coordinates requests to
    /// search for and retrieve contingent manifest documents.
    /// </summary>
    /// <seealso cref="Common.Stateful.StatefulObject" />
    public class ContingentManifestCache : StatefulObject
    {
        /// <summary>
        /// Cache entries by contingent name.
        /// </summary>
        /// <returns></returns>
        private readonly Dictionary<string, ContingentManifestEntry> _entries;

        /// <summary>
        /// Common infrastructure uses this collection of paths to locate documents within the local filesystem.
        /// </summary>
        public List<string> SearchPath { get; }

        /// <summary>
        /// Computed once on first access and logged once.
        /// </summary>
        public static string DefaultSearchPath
        {
            get { return _defaultsearchpath.Value; }
        }

        /// <summary>
        /// Gets the default search path.
        /// </summary>
        /// <returns></returns>
        private static string GetDefaultSearchPath()
        {
            // This is the QUASADEX\ContingentCache folder under the user's local application data
            // directory.
            var retval = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUASADEX", "ContingentCache");
            Log.Debug("M4777-17: CUBE contingent cache default search path " + retval.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            return retval;
        }

        /// <summary>
        /// Singleton instance of the contingent manifest cache.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static ContingentManifestCache Instance
        {
            get
            {
                // The Lazy<T> default mode builds the single instance once, even under concurrent
                // first access.
                return _instance.Value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContingentManifestCache"/> class.
        /// </summary>
        private ContingentManifestCache()
        {
            SearchPath = new List<string>();
            // Each lookup searches these directories in list order, and the first one holding a
            // loadable file wins. Paths added later therefore rank below the default.
            SearchPath.Add(DefaultSearchPath);
            
            _entries = new Dictionary<string, ContingentManifestEntry>();
        }

        /// <summary>
        /// Looks up the contingent.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">E4776-07: invalid contingent name.</exception>
        public async Task<IContingentManifest> LookupContingent(string argument)
        {
            // Names are lower-cased and trimmed before validation, so "Alpha " and "alpha" share
            // one entry and one file name. A null argument throws NullReferenceException here.
            argument = argument.ToLower().Trim();
            if (!IsValidContingentName(argument))
            {
                throw new ArgumentException("E4776-07: invalid contingent name.");
            }
            // With createif set, the result is never null.
            ContingentManifestEntry x = GetEntry(argument, true);
            // When the entry has failed, its error is rethrown to the caller here.
            var retval = await x.Manifest;
            return retval;
        }

        /// <summary>
        /// Gets the specified entry.
        /// </summary>
        /// <param name="contingentname">The entry.</param>
        /// <param name="createif">if set to <c>true</c> [createif].</param>
        /// <returns></returns>
        private ContingentManifestEntry GetEntry(string contingentname, bool createif)
        {
            ContingentManifestEntry retval;
            // The lock makes the check-and-add atomic, so concurrent lookups of one name share a
            // single entry and a single search.
            lock (_entries)
            {
                // The non-short-circuit & always calls TryGetValue, which assigns retval. When the
                // name is absent and createif is false, retval stays null.
                if ((!_entries.TryGetValue(contingentname, out retval)) &
                    createif)
                {
                    retval = new ContingentManifestEntry(this, contingentname);
                    _entries.Add(contingentname, retval);
                }
            }
            return retval;
        }

        #region static-members
        /// <summary>
        /// True iff argument is valid hostname to be used as contingentname.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <returns></returns>
        public static bool IsValidContingentName(string argument)
        {
            return NameValidation.ValidateHostName(argument);
        }
        #endregion

        /// <summary>
        /// Instance singleton field, lazy loaded.
        /// </summary>
        /// <returns></returns>
        private static readonly Lazy<ContingentManifestCache> _instance =
            new Lazy<ContingentManifestCache>(() => new ContingentManifestCache());

        /// <summary>
        /// This field is declared after _instance. It still has to be initialised before the
        /// constructor reads DefaultSearchPath, and deferring it through Lazy guarantees that.
        /// </summary>
        private static readonly Lazy<string> _defaultsearchpath = new Lazy<string>(GetDefaultSearchPath);
    }
    /// <summary>
    /// Contingent manifest entries manage search for a contingent named manifest.
    /// </summary>
    /// <seealso cref="Common.Stateful.StatefulObject" />
    internal class ContingentManifestEntry : StatefulObject
    {
        /// <summary>
        /// Gets the manifest waiters.
        /// </summary>
        /// <returns></returns>
        private readonly WaitableEventQueue<GetManifestEvent> _manifestwaiters;

        /// <summary>
        /// Gets the cache.
        /// </summary>
        /// <value>
        /// The cache.
        /// </value>
        protected ContingentManifestCache Cache { get; }

        /// <summary>
        /// Gets the name of the contingent.
        /// </summary>
        /// <value>
        /// The name of the contingent.
        /// </value>
        public string ContingentName { get; }

        /// <summary>
        /// Gets the task returning the <see cref="IContingentManifest"/> associated with this contingent.
        /// </summary>
        /// <value>
        /// The manifest.
        /// </value>
        public Task<IContingentManifest> Manifest
        {
            get
            {
                // Each read queues a new request and returns a new task, so keep the returned task
                // if you need it more than once.
                return QueueEvent(new GetManifestEvent()).Task;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContingentManifestEntry"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ContingentManifestEntry(ContingentManifestCache cache, string name)
        {
            Cache = cache;
            ContingentName = name;
            _manifestwaiters = new WaitableEventQueue<GetManifestEvent>();
            // Events are routed by type to these handlers. An event type without a handler is not
            // processed by this entry.
            AddHandler<GetManifestEvent>(ProcessGetManifest);
            AddHandler<CacheLookupEvent>(ProcessCacheLookup);
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected override bool ShowEvents
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Called when object enters a new state.
        /// </summary>
        /// <param name="snew">Initial state.</param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is CacheLookup)
            {
                // TryCacheLookup does its file search synchronously and returns a completed task.
                // The result re-enters the state machine as a queued event through
                // CacheLookupCompleted, never by a direct state change here.
                TryCacheLookup().ContinueWith(CacheLookupCompleted);
            }
            else if (snew is Ready r)
            {
                // Entering Ready releases every request queued during the lookup with the same
                // manifest.
                _manifestwaiters.Complete(null, e => e.Result = r.Manifest);
            }
            else if (snew is Failed f)
            {
                // Entering Failed releases every queued request with the error.
                _manifestwaiters.Complete(f.Error, null);
            }
        }

        /// <summary>
        /// Processes the get manifest.
        /// </summary>
        /// <param name="e">The e.</param>
        private void ProcessGetManifest(GetManifestEvent e)
        {
            bool delayresult = false;
            Exception ex = null;
            try
            {
                // The first request moves Initial to CacheLookup, which starts the search in
                // OnEnterState. The check below then sees the new state and queues this request.
                // The order of these two tests matters.
                if (State is Initial)
                {
                    SetState(new CacheLookup());
                }
                if (State is CacheLookup)
                {
                    // A true result leaves the request open until Ready or Failed completes the
                    // queue.
                    delayresult = _manifestwaiters.Enqueue(e);
                }
                else if (State is Ready m)
                {
                    e.Result = m.Manifest;
                }
                else
                {
                    // Every state other than CacheLookup and Ready rejects the request, including
                    // Failed. The exception goes to the requester, not the state machine.
                    throw new InvalidOperationException("E4776-08: manifest unavailable in state [" + State + "].");
                }
            }
            catch (Exception pe)
            {
                ex = pe;
            }
            finally
            {
                // Each request that is not queued is completed exactly once here, with or without
                // the error.
                if (!delayresult)
                {
                    e.Complete(ex);
                }
            }
        }

        private void ProcessCacheLookup(CacheLookupEvent e)
        {
            if (State is CacheLookup k)
            {
                var retval = e.Manifest;
                // A null manifest means no search path held a file that loaded.
                if (retval != null)
                {
                    SetState(new Ready(retval));
                }
                else
                {
                    QueueEvent(new ErrorEvent(new ApplicationException("E4776-10: TODO: manifest not in cache.")));
                }
            }
            else
            {
                // A lookup result that arrives outside CacheLookup is only reported.
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Processes the error.
        /// </summary>
        /// <param name="e">The e.</param>
        private void ProcessError(ErrorEvent e)
        {
            // Once the entry is Failed or Final, further errors are only reported, so the first
            // error is kept.
            if (
                (State is Failed) 
                ||
                (State is Final)
            )
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                // No handler here leaves Failed, and entries are never removed from the cache
                // dictionary. Later lookups of this name therefore fail with E4776-08.
                SetState(new Failed(e.Error));
            }
        }

        /// <summary>
        /// Tries the cache lookup.
        /// </summary>
        /// <returns></returns>
        private Task<IContingentManifest> TryCacheLookup()
        {
            IContingentManifest retval =null;

            // Paths are tried in order. A file that fails to load logs W4776-09, and the search
            // moves on to the next path.
            foreach (var basepath in Cache.SearchPath)
            {
                // The file name is the normalised contingent name plus ".xml", for example "alpha"
                // gives alpha.xml in each directory.
                string fullpath = System.IO.Path.Combine(basepath, ContingentName + ".xml");
                if (File.Exists(fullpath))
                {
                    try
                    {
                        using (Stream rs = File.OpenRead(fullpath))
                        {
                            // Load parses the XML only. Missing manifest fields are detected
                            // later, on property access, so a well-formed file with no
                            // ContingentName still counts as found here.
                            retval = ContingentManifestReader.Load(rs);
                            break;
                        }
                    }
                    catch(Exception ex)
                    {
                        Warning(true, "W4776-09: CUBE contingent manifest cache failed to load " + fullpath.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":", ex);
                    }
                }
            }
            // Returns null when no path gave a loadable manifest.
            return Task.FromResult(retval);
        }

        /// <summary>
        /// Caches the lookup completed.
        /// </summary>
        /// <param name="task">The task.</param>
        private void CacheLookupCompleted(Task<IContingentManifest> task)
        {
            // Reading Result on a faulted task throws, so the exception is checked first and sent
            // on as an ErrorEvent.
            var e = task.Exception;
            if (e != null)
            {
                QueueEvent(new ErrorEvent(e));
            }
            else
            {
                QueueEvent(new CacheLookupEvent(task.Result));
            }
        }

        /// <summary>
        /// Cache lookup state.
        /// </summary>
        private class CacheLookup : StateBase
        {
            public CacheLookup()
            {
            }
        }

        private class Ready : StateBase
        {
            public IContingentManifest Manifest { get; }

            public Ready(IContingentManifest manifest)
            {
                Manifest = manifest;
            }
        }

        private class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error)
            {
                Error = error;
            }
        }

        /// <summary>
        /// Event that is triggered by a request to get the contingent manifest.
        /// </summary>
        private class GetManifestEvent : WaitableEventTaskBase<IContingentManifest>
        {
        }

        private class CacheLookupEvent : EventBase
        {
            public IContingentManifest Manifest { get; }

            public CacheLookupEvent(IContingentManifest manifest)
            {
                Manifest = manifest;
            }
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }

            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }
    }

    /// <summary>
    /// Reads a ContingentManifest XML document.
    /// </summary>
    internal class ContingentManifestReader
    {
        /// <summary>
        /// Loads the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public static IContingentManifest Load(Stream source)
        {
            var retval = new ContingentManifest4776();
            // Malformed XML throws here. TryCacheLookup catches it as a warning.
            retval.Load(source);
            return retval;
        }
    }

    /// <summary>
    /// Describes configuration used during local simulation.
    /// </summary>
    public class ContingentSimulatorConfiguration
    {
        /// <summary>
        /// Working directory of the local simulator instance.
        /// </summary>
        public string WorkingDirectory;

        /// <summary>
        /// Executable path.
        /// </summary>
        public string Executable;

        /// <summary>
        /// Optional runtime type reference that was used to create the local simulator instance.
        /// </summary>
        public string RuntimeTypeReference;

        /// <summary>
        /// Arguments passed to the local simulator instance.
        /// </summary>
        public string Arguments;

        /// <summary>
        /// Parameters used by the local simulator configuration.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection Parameters;
    }
}
