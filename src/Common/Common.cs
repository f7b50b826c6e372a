/*
 * Bundles small shared utilities: a process runner that redirects standard input and output,
 * embedded-resource lookup by name suffix, and a serialization type registry. The registry maps
 * types to numeric tags, GUIDs, full names and short names, and caches built instances per type
 * set. The file also holds a type-keyed service container with lookup helpers, and an availability
 * monitor whose score moves with reported outcomes and decays back toward a resting value.
 * Finally, a timer turns a running success rate into a timeout through a sigmoid curve, and a
 * dictionary-backed sparse matrix stores only non-default cells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Common
{

    /// <summary>A process runner implementation that redirects the I/0.</summary>
    public class RedirectingProcessRunner : ProcessRunner
    {
        /// <summary>Gets a stream wrapping the <c>StandardInput</c>.</summary>
        public Stream Input => Process.StandardInput.BaseStream;

        /// <summary>Gets a stream wrapping the <c>StandardOutput</c>.</summary>
        public Stream Output => Process.StandardOutput.BaseStream;

        /// <summary>Initializes a new instance of the redirecting process runner class.</summary>
        public RedirectingProcessRunner() : base() { }

        /// <summary>
        /// Override to configure the unset <c>Process.StartInfo</c> with the
        /// appropriate execution parameters like redirection and encoding.
        /// </summary>
        protected override void SetupIO()
        {
            // Both flags must be set before the process starts; reading Process.StandardInput or
            // StandardOutput on a process started without them throws InvalidOperationException,
            // so the Input and Output getters depend on these two lines.
            Process.StartInfo.RedirectStandardInput = true;
            Process.StartInfo.RedirectStandardOutput = true;
        }

        /// <summary>Abstract method to allow classes implement deferred <c>StdIO</c> initialization.</summary>
        protected override void StartIO()
        {
        }
    }
}
namespace Common
{
    /// <summary>
    /// Extension methods that find an embedded resource by its exact manifest name or by a
    /// dot-bounded trailing part of it, caching each successful resolution.
    /// </summary>
    public static class RuntimeAssemblyExtensions
    {
        /// <summary>
        /// Dictionary is not safe for concurrent writes, so every read and write of _map happens
        /// under this lock.
        /// </summary>
        static readonly object _lockobj = new object();
        /// <summary>
        /// Maps the key "assembly full name:suffix" to the resolved manifest resource name; only
        /// successful lookups are stored, so failures are searched again on every call.
        /// </summary>
        static readonly Dictionary<string, string> _map = new Dictionary<string, string>();

        /// <summary>Return a stream to a given embedded resource.</summary>
        /// <param name="suffix">
        /// A potentially partial qualifier of the embedded resource.
        /// </param>
        public static Stream GetResourceStream(this Assembly assembly, string suffix)
        {
            if (null == assembly)
            {
                throw new ArgumentException("E2416-08: assembly argument required.");
            }

            string fullname;
            // The assembly's full name is part of the key, so the same suffix asked of two
            // assemblies gets two separate cache entries.
            string resourcename = $"{assembly.FullName}:{suffix}";
            // The whole search runs inside the lock, so concurrent first lookups for different
            // resources wait on each other.
            lock (_lockobj)
            {
                if (!_map.TryGetValue(resourcename, out fullname))
                {
                    // The query is lazy; Any, Count and First each enumerate the resource names
                    // again. Example: suffix "data.json" matches "App.Res.data.json" and a
                    // resource named exactly "data.json", but not "App.mydata.json".
                    IEnumerable<string> candidates = assembly.GetManifestResourceNames().Where(r => MatchSuffix(r, suffix));
                    if (!candidates.Any())
                    {
                        // Zero matches throw FileNotFoundException, and nothing is cached for the
                        // key.
                        throw new FileNotFoundException($"E2046-02: embedded resource {suffix.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found in assembly [{assembly}].");
                    }
                    else if (1 < candidates.Count())
                    {
                        // Two or more matches also throw, listing every candidate one per line, so
                        // a caller must pass a longer suffix to pick one.
                        throw new FileNotFoundException($"E2046-01: embedded resource name {suffix.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} is ambigous, could be one of:\n" + candidates.Select(e => "- " + e).ToSeparatorList("\n"));
                    }
                    fullname = candidates.First();
                    _map[resourcename] = fullname;
                }
            }
            return assembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// True for an exact match or when r ends with a dot followed by the suffix; the dot keeps
        /// "Xdata.json" from matching "data.json".
        /// </summary>
        private static bool MatchSuffix(string r, string suffix)
        {
            if (suffix.Equals(r))
            {
                return true;
            }
            return r.EndsWith($".{suffix}");
        }
    }
}
namespace Common
{
    /// <summary>
    /// A type collection that stores more than just the trivial
    /// name-type relations. It allows to give short-hand or encoded names of
    /// particular type and also to store the serialization state about all
    /// such types, optimizing serialization.
    /// </summary>
    /// <remarks>
    /// A type collection that implements <c>ITypeSet</c> can be
    /// passed to the constructor of this class.
    /// </remarks>
    public class SerializationTypeCollection
        : TypeCollection
    {
        /// <summary>
        /// While the constructor scans attributes, _state still holds its default value, loading,
        /// which AddTypeIdentifier accepts. Frozen is set only after that loop, and modifing is set
        /// only in modify mode.
        /// </summary>
        private enum State
        {
            loading,
            modifing,
            frozen
        }
        /// <summary>
        /// Numeric tag to type; _idrmap is the reverse direction and holds the last tag given to
        /// each type.
        /// </summary>
        private readonly Dictionary<int, Type> _syntaxmap = new Dictionary<int, Type>();
        private readonly Dictionary<Type, int> _idrmap = new Dictionary<Type, int>();
        /// <summary>
        /// GUID-identified types, looked up by the third step of TryGetTypeByString.
        /// </summary>
        private readonly Dictionary<Guid, Type> _guidmap = new Dictionary<Guid, Type>();
        private readonly Dictionary<string, Type> _fullnames = new Dictionary<string, Type>();
        /// <summary>
        /// Simple type name to type; a name shared by two or more types holds null so it never
        /// resolves.
        /// </summary>
        private readonly Dictionary<string, Type> _shortnames = new Dictionary<string, Type>();
        /// <summary>
        /// The string GetID returns for a type: the GUID text, "#tag" or the simple name, depending
        /// on the attribute and EnableJsonNames.
        /// </summary>
        private readonly Dictionary<Type, string> _typeprimaryname = new Dictionary<Type, string>();
        private readonly Dictionary<Type, List<string>> _typenamelist = new Dictionary<Type, List<string>>();
        private bool EnableJsonNames = false;
        private bool _modify;
        private State _state;

        /// <summary>
        /// Get a serialization realm must be treated as <c>case sensitive</c>.
        /// </summary>
        public string Realm { get; }

        protected ITypeSet TypeSet { get; }

        public string TypeSetIdentifier { get; }

        /// <summary>
        /// With modify true, no attributes are scanned and the maps start empty. In that case the
        /// caller adds tags through AddTypeIdentifier and then calls Freeze.
        /// </summary>
        public SerializationTypeCollection(IEnumerable<Type> types, bool modify = false, ITypeSet typeset = null, string realm = null)
            : base(types)
        {
            Realm = realm;
            TypeSet = typeset;
            // Holds the type set's class simple name, or null when no type set is given.
            TypeSetIdentifier = typeset?.GetType()?.Name;
            // The assignment stores the flag and also selects the branch.
            if (_modify = modify)
            {
                _state = State.modifing;
            }
            else
            {
                /*
                 * Add all the types and extract attribution informations.
                 */
                foreach (Type t in Types)
                {
                    // May throw from a Dictionary.Add or from AddTypeIdentifier when two types
                    // share a full name, GUID or tag, which aborts construction.
                    AddTypeFromAttributes(t);
                }
                _state = State.frozen;
            }
        }

        public SerializationTypeCollection(ITypeSet typeset, string realm = null) : this(typeset.GetTypes(), false, typeset, realm)
        {
        }

        public override string ToString() => GetType().Name + (TypeSet == null ? "" : $"({TypeSet.GetType().Name})");

        /// <summary>
        /// Calls to Trace are removed by the compiler unless VERBOSE is defined where they are
        /// made.
        /// </summary>
        [Conditional("VERBOSE")]
        protected static void Trace(string message)
        {
            Log.Debug("[{0,-30}] {1}", typeof(SerializationTypeCollection).Name, message);
        }

        /// <summary>
        /// Shared process-wide cache of built collections keyed by a type-set identifier; access
        /// goes through AddToCache and TryGetFromCache, which lock it.
        /// </summary>
        private static Dictionary<string, SerializationTypeCollection> _cache = new Dictionary<string, SerializationTypeCollection>();

        /// <summary>
        /// Reuses an existing collection as is. Otherwise the key is derived from the sorted full
        /// names, so the same set of types given in any order maps to one cached instance.
        /// </summary>
        public static SerializationTypeCollection MakeTypeCollection(IEnumerable<Type> types)
        {
            if (types is SerializationTypeCollection stc)
            {
                return stc;
            }
            string typesetid = ComputeTypeSetIdentifier(types);
            // The lookup and the insert are separate locked steps. Two threads can therefore both
            // build a collection; AddToCache keeps the first, while each caller returns the one it
            // built.
            if (!TryGetFromCache(typesetid, out SerializationTypeCollection result))
            {
                result = new SerializationTypeCollection(types);
                AddToCache(typesetid, result);
            }
            return result;
        }

        public static SerializationTypeCollection MakeTypeCollection(ITypeSet typeset, string realm = null)
        {
            // Key is the fixed prefix, then ":realm" when a realm is given, then the type set's
            // full name. Example: realm "x" with N.TS yields prefix + ":x" + "N.TS", while a null
            // realm adds nothing. These keys never collide with the hash keys of the other
            // overload.
            string typesetid = $"quasadex:typeset:" + (realm != null ? $":{realm}" : null) + typeset.GetType().FullName;
            if (!TryGetFromCache(typesetid, out SerializationTypeCollection result))
            {
                result = new SerializationTypeCollection(typeset.GetTypes(), typeset: typeset, realm: realm);
                AddToCache(typesetid, result);
            }
            return result;
        }

        public static SerializationTypeCollection LoadTypeSet<T>() => LoadTypeSet(typeof(T));

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor; a new type-set
        /// instance is created on every call, even when the collection comes from the cache.
        /// </summary>
        public static SerializationTypeCollection LoadTypeSet(Type typeoftypeset) 
        {
            if (typeof(ITypeSet).IsAssignableFrom(typeoftypeset))
            {
                ITypeSet factory = (ITypeSet)Activator.CreateInstance(typeoftypeset);
                return MakeTypeCollection(factory, null);
            }
            throw new ArgumentException($"E2474-24: CR serialization argument [{typeoftypeset}] is not a type-set.");
        }

        public static SerializationTypeCollection LoadTypeSet(string itsi)
        {
            // Throws ArgumentException both when the identifier does not resolve and when it
            // resolves to a type that is not an ITypeSet.
            if (PartialTypeResolver.TryResolve(itsi, null, out Type typeoftypeset) && typeof(ITypeSet).IsAssignableFrom(typeoftypeset))
            {
                return LoadTypeSet(typeoftypeset);
            }
            throw new ArgumentException($"E2474-20: CR serializer dynamic type-set identifier {itsi.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not resolved.");
        }

        /// <summary>
        /// Type resolution states made for the <c>TryGetTypeByString</c> method.
        /// </summary>
        private enum TryState
        {
            /// <summary>
            /// Enum.GetValues returns these in ascending value order, so TryGetTypeByString tries
            /// full name, then short name, then GUID, then number.
            /// </summary>
            fullname, shortname, guid, number,
        }

        /// <summary>Try to resolve a type by a string.</summary>
        public bool TryGetTypeByString(string argument, out Type result)
        {
            // A "#" prefix is strict: "#12" looks up tag 12, but a non-numeric or unknown tag
            // throws instead of returning false. A null argument throws at StartsWith.
            if (argument.StartsWith("#"))
            {
                if (!int.TryParse(argument.Substring(1), out int num))
                {
                    throw new Exceptions.SerializationTypeCollectionException($"E2654-16: STC [{this}] expected numeric type identifier.", null);
                }
                if (!_syntaxmap.TryGetValue(num, out result))
                {
                    throw new Exceptions.SerializationTypeCollectionException($"E2754-15: STC [{this}] type #{num} was not supported.", null);
                }
                return true;
            }

            foreach (TryState state in Enum.GetValues(typeof(TryState)).Cast<TryState>())
            {
                if (state == TryState.fullname)
                {
                    if (_fullnames.TryGetValue(argument, out result))
                    {
                        return true;
                    }
                }
                else if (state == TryState.shortname)
                {
                    // A short name shared by two types is stored with a null value, so such an
                    // entry is skipped and the remaining lookups are tried.
                    if (_shortnames.TryGetValue(argument, out result) && result != null)
                    {
                        return true;
                    }
                }
                else if (state == TryState.guid)
                {
                    // Any text Guid.TryParse accepts is tried; text that is not a GUID falls
                    // through to the numeric step.
                    if (Guid.TryParse(argument, out Guid id))
                    {
                        if (_guidmap.TryGetValue(id, out result))
                        {
                            return true;
                        }
                    }
                }
                else if (state == TryState.number)
                {
                    // A bare number such as "12" finds the same type as "#12", but an unknown
                    // number returns false here instead of throwing.
                    if (int.TryParse(argument, out int num))
                    {
                        if (_syntaxmap.TryGetValue(num, out result))
                        {
                            return true;
                        }
                    }
                }
            }
            result = null;
            return false;
        }

        /// <summary>Perform a lookup of a type by numeric identifier.</summary>
        public bool TryGetTypeByNumber(int id, out Type result) => _syntaxmap.TryGetValue(id, out result);

        /// <summary>Get a string identifier for a given type.</summary>
        /// <remarks>Returns the FullName of the type if no identifier was set.</remarks>
        /// <returns>Returns some string identifier for the given type.</returns>
        public string GetID(Type type)
        {
            // Falls back to the full name for types without a serialization attribute;
            // TryGetTypeByString accepts every form this returns.
            if (!_typeprimaryname.TryGetValue(type, out string result))
            {
                result = type.FullName;
            }
            return result;
        }

        /// <summary>Get the numeric identifier associated with a type.</summary>
        public int GetNumericTypeIdentifier(Type type)
        {
            // An unknown type logs a warning and returns 0, the default int, which cannot be told
            // apart from a real tag 0.
            if (!_idrmap.TryGetValue(type, out int identifier))
            {
                Log.Warning("W2054-21: numeric identifier not given for type [" + type.Name + "].");
            }
            return identifier;
        }

        /// <summary>Add a new type with an identifier.</summary>
        /// <param name="type">A non-null type to add to this collection of types.</param>
        /// <param name="number">The identifier the given type has in this collection.</param>
        public void AddTypeIdentifier(Type type, int number, string realm = null)
        {
            // Only the frozen state is rejected, so additions work both during constructor loading
            // and in modify mode.
            if (_state == State.frozen)
            {
                throw new InvalidOperationException("E2174-07: serialization type collection is frozen.");
            }
            // A tag already in use throws before any map changes. One type may receive several
            // tags: all of them stay in _syntaxmap, and _idrmap keeps the latest.
            if (_syntaxmap.ContainsKey(number))
            {
                throw new ArgumentException($"E2174-06: syntax {number} was is already in use, type [{type.Name}].");
            }
            _syntaxmap.Add(number, type);
            if (_idrmap.ContainsKey(type))
            {
                Log.Warning($"W2174-08: identifier already set for [{type.Name}], updating.");
            }
            _idrmap[type] = number;
        }

        /// <summary>Freeze the type identifier state, changes not possible anymore.</summary>
        public void Freeze()
        {
            // Acts only in modify mode; calling it on an already frozen collection does nothing.
            if (_state == State.modifing)
            {
                _state = State.frozen;
            }
        }

        #region Serialization Identifier Selection and Naming Resolution
        /// <summary>
        /// Pairs an identifier attribute with its selection score; the lowest score wins.
        /// </summary>
        private class Candidate
        {
            public int Score;
            public ISerializationIdentifierAttribute Attribute;
            public int Tag => Attribute.Tag;

            public Candidate(ISerializationIdentifierAttribute sid, int score) {
                Attribute = sid;
                Score = score;
            }
        }

        /// <summary>
        /// An existing entry for the key is kept, so the first collection stored for a type set
        /// stays in the cache.
        /// </summary>
        private static void AddToCache(string typesetid, SerializationTypeCollection result)
        {
            lock (_cache)
            {
                if (!_cache.ContainsKey(typesetid))
                {
                    _cache.Add(typesetid, result);
                }
            }
        }

        private static bool TryGetFromCache(string typesetid, out SerializationTypeCollection result)
        {
            lock (_cache)
            {
                return _cache.TryGetValue(typesetid, out result);
            }
        }

        /// <summary>
        /// Full names are sorted before they are joined with commas, so the key does not depend on
        /// input order. The joined text then passes through ToSHA256 and ToBase32.
        /// </summary>
        private static string ComputeTypeSetIdentifier(IEnumerable<Type> types)
        {
            return types
                .Select(t => t.FullName)
                .OrderBy(t => t)
                .ToSeparatorList(",")
                .ToSHA256()
                .ToBase32();
        }

        /// <summary>
        /// Adds 10000 for GUID identifiers and subtracts 1000 for a realm equal to the requested
        /// one, including both being null. It adds 1000 for a different non-null realm, and 0 for
        /// an attribute without a realm when a realm is requested.
        /// </summary>
        private static int GetSerializationIdentifierScoreOffset(string realm, ISerializationIdentifierAttribute sid)
        {
            int offset = 0;
            if (sid.IsGuid)
            {
                offset += 10000;
            }
            if (sid.Realm == realm)
            {
                offset -= 1000;
            }
            else if (sid.Realm != null)
            {
                offset += 1000;
            }
            return offset;
        }

        /// <summary>
        /// Each attribute's score is its 1-based position plus the offset. Example for realm "a": a
        /// tag attribute of realm "b" scores 1+1000=1001, a tag attribute of realm "a" scores
        /// 2-1000=-998, and a GUID attribute of realm "a" scores 3+10000-1000=9003. The second one
        /// wins. Returns null when the type has none.
        /// </summary>
        public static ISerializationIdentifierAttribute SelectSerializationIdentifier(string realm, Type type)
        {
            IEnumerable<ISerializationIdentifierAttribute> scope = type.GetCustomAttributes(false).OfType<ISerializationIdentifierAttribute>();
 
            int index = 0;
            List<Candidate> candidates = new List<Candidate>();
            foreach (ISerializationIdentifierAttribute sid in scope)
            {
                index++;
                // Positions are distinct, so no two candidates tie and the ordering is fully
                // determined.
                candidates.Add(new Candidate(sid,
                    score: index + GetSerializationIdentifierScoreOffset(realm, sid)));
            }
            Candidate rep = candidates.OrderBy(c => c.Score).FirstOrDefault();
            ISerializationIdentifierAttribute result = rep?.Attribute;
            return result;
        }

        private void AddTypeFromAttributes(Type type)
        {
            ISerializationIdentifierAttribute SerializationIdentifierAttribute = SelectSerializationIdentifier(Realm, type);
            if (SerializationIdentifierAttribute != null)
            {
                // GUID-identified types get a primary name and a GUID entry only, so they have no
                // numeric tag and GetNumericTypeIdentifier returns 0 for them.
                if (SerializationIdentifierAttribute.IsGuid)
                {
                    // GUID-identified types get a primary name and a GUID map entry. They are not
                    // entered into the numeric maps.
                    _typeprimaryname.Add(type, SerializationIdentifierAttribute.Guid.ToString());
                    // Dictionary.Add throws if two types carry the same GUID.
                    _guidmap.Add(Guid.Parse(SerializationIdentifierAttribute.Guid.ToString()), type);
                }
                else
                {
                    AddTypeIdentifier(type, SerializationIdentifierAttribute.Tag, SerializationIdentifierAttribute.Realm);
                    // With EnableJsonNames set, the primary name is the type's simple name;
                    // otherwise it is "#" followed by the tag, such as "#12".
                    if (EnableJsonNames)
                    {
                        _typeprimaryname.Add(type, type.Name);
                    }
                    else
                    {
                        _typeprimaryname.Add(type, "#" + SerializationIdentifierAttribute.Tag);
                    }
                }
            }
            // Every type is added by full name, including types without an identifier attribute; a
            // duplicate full name throws.
            _fullnames.Add(type.FullName, type);
            // Example: A.Item and B.Item both named "Item" leave "Item" mapped to null, and any
            // later Item type keeps it null, so only their full names resolve.
            if (_shortnames.ContainsKey(type.Name))
            {
                _shortnames[type.Name] = null;
            }
            else
            {
                _shortnames.Add(type.Name, type);
            }
        }

        #endregion
    }
}
namespace Common
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// A minimal dependency inversion container implementation for service
    /// discovery using service types as keys for the lookup. It attempts to
    /// resolving a now service failing to find the has service on any object
    /// that is a service provider itself.
    /// </summary>
    public class ServiceContainer : IServiceProvider
    {
        /// <summary>
        /// Bound instances in bind order; lookups take the first match in this order.
        /// </summary>
        private readonly List<object> _services = new List<object>();

        /// <summary>
        /// Bind a given service instance to the type (which may be an interface).
        /// </summary>
        /// <param name="service">A non-null service instance.</param>
        public void Bind(object service)
        {
            // The service must be non-null, because GetService calls GetType on every entry it
            // visits.
            _services.Add(service);
        }

        /// <summary>
        /// Implements <c>IServiceProvider</c> to return a bound service for the given service type.
        /// </summary>
        /// <param name="stype">A non-null service type.</param>
        public object GetService(Type stype)
        {
            object service = null;
            // An entry that is itself assignable to the requested type is returned directly.
            // Otherwise an entry that is a provider is asked in turn, and the first non-null
            // answer ends the search.
            foreach (object o in _services)
            {
                if (stype.IsAssignableFrom(o.GetType()))
                {
                    service = o;
                }
                else if (o is IServiceProvider sp)
                {
                    service = sp.GetService(stype);
                }
                if (service != null)
                {
                    break;
                }
            }
            // Null when no entry matches and no nested provider answers.
            return service;
        }
    }
}
namespace Common
{
    /// <summary>
    /// Generic wrappers over IServiceProvider.GetService that cast the result and choose between
    /// returning null and throwing.
    /// </summary>
    public static class ServiceProviderExtensions
    {
        /// <summary>Get a service from a <c>IServiceProvider</c> using a generic type indicator.</summary>
        /// <remarks>Returns <c>null</c> if not found. Does not throw.</remarks>
        public static T TryGetService<T>(this IServiceProvider sp)
            where T : class
        {
            // Returns null for a null provider, a missing service or a service of the wrong type.
            if (TryGetService<T>(sp, out T result))
            {
                return result;
            }
            return default(T);
        }

        /// <summary>Get a service from a <c>IServiceProvider</c> using a generic type indicator.</summary>
        public static bool TryGetService<T>(this IServiceProvider sp, out T result)
            where T : class
        {
            // A provider that answers with an object not assignable to T counts as not found.
            result = default(T);
            if (sp != null)
            {
                object service = sp.GetService(typeof(T));
                if (service is T)
                {
                    result = (T)service;
                }
            }
            return result != null;
        }

        /// <summary>Get a service from a <c>IServiceProvider</c> using a generic type indicator.</summary>
        /// <exception cref="ArgumentNullException">Is thrown if <c>sp</c> is null.</exception>
        /// <exception cref="ArgumentException">Is thrown if the service was not found.</exception>
        public static T GetService<T>(this IServiceProvider sp)
            where T : class
        {
            // Throws ArgumentNullException without a parameter name.
            if (sp == null)
            {
                throw new ArgumentNullException();
            }
            if (!sp.TryGetService(out T result))
            {
                throw new ArgumentException("E2140-06: service [" + typeof(T).FullName + "] not found on [" + sp.GetType().FullName + "].");
            }
            return result;
        }

       
        /// <summary>Get a service from a <c>IServiceProvider</c> using an  explicit type indicator.</summary>
        public static void GetService<T>(this IServiceProvider sp, out T result)
            where T : class
        {
            // On failure this throws ArgumentException after result has been set to null.
            if (!sp.TryGetService(out result))
            {
                throw new ArgumentException("E2124-24: service [" + typeof(T).FullName + "] was not found on [" + sp.GetType().FullName + "].");
            }
        }
    }
}
namespace Common
{
    /// <summary>
    /// Keeps an availability score between 0 and 1. Each report halves the distance to 1 on success
    /// or to 0 on error, and between reports the score decays back toward 0.5.
    /// </summary>
    public class ServiceQualityMonitor
    {
        /// <summary>
        /// Starts at 0.5, and both update rules keep it within 0 to 1.
        /// </summary>
        private double _availability;
        /// <summary>
        /// Most recent errors first, capped at six entries by AddError.
        /// </summary>
        private List<Exception> _errors;

        protected object SyncRoot { get; }

        /// <summary>
        /// Reading this is not passive: it applies time decay, updates LastRecompute and may clear
        /// the error list.
        /// </summary>
        public double Availability => RecomputeAvailability();

        public IEnumerable<Exception> Errors => GetErrors();

        /// <summary>
        /// Lies below the 0.5 resting point, so with no further reports an unavailable service
        /// drifts back above the threshold.
        /// </summary>
        public double Threshold => 0.45;

        /// <summary>
        /// Inclusive here, while Report compares strictly, so at exactly 0.45 the two disagree.
        /// </summary>
        public bool IsAvailable => Threshold <= Availability;

        /// <summary>
        /// Starts at the default DateTime, so the first recompute sees a huge elapsed time and
        /// decays the score fully to 0.5, which matches its initial value.
        /// </summary>
        public DateTime LastRecompute { get; private set; }

        /// <summary>
        /// Per-second rate: the distance from 0.5 shrinks by a factor of e^-0.1, about 0.905, each
        /// second, which gives a half-life of about 6.9 seconds.
        /// </summary>
        public double RecoveryRate => 0.1;

        public ServiceQualityMonitor()
        {
            SyncRoot = new object();
            _availability = 0.5;
            _errors= new List<Exception>();
        }

        /// <summary>
        /// Returns true only when the report moves the score across the threshold. Example from
        /// 0.5: an error gives 0.25 and returns true, a second error gives 0.125 and returns false,
        /// then a success gives 0.5625 and returns true.
        /// </summary>
        public bool Report(Exception error)
        {
            bool result, noError, prevAvailability, newAvailability;
            lock (SyncRoot)
            {
                // Decay is applied first, so the "before" state reflects the time elapsed since
                // the last report. The nested lock is re-entrant on the same thread.
                prevAvailability = Threshold < RecomputeAvailability();
                noError = error == null;
                double change = (noError ? 1 : 0) - _availability;
                _availability = _availability + change * 0.5;
                newAvailability = Threshold < _availability;
                if (noError)
                {
                    _errors.Clear();
                }
                else
                {
                    AddError(error);
                }
            }
            result = prevAvailability != newAvailability;
            return result;
        }

        /// <summary>
        /// Callers must hold SyncRoot. Trimming to five before inserting leaves at most six errors.
        /// Example: with five stored the loop is skipped and the list grows to six; with six stored
        /// one is dropped first.
        /// </summary>
        private void AddError(Exception error)
        {
            while (5 < _errors.Count)
            {
                _errors.RemoveAt(_errors.Count - 1);
            }
            _errors.Insert(0, error);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate while reports continue.
        /// </summary>
        private IEnumerable<Exception> GetErrors()
        {
            lock (SyncRoot)
            {
                return _errors.ToList();
            }
        }

        private double RecomputeAvailability()
        {
            double delta, deltadecay;
            DateTime now = DateTime.UtcNow;
            lock (SyncRoot)
            {

                deltadecay = (now - LastRecompute).TotalSeconds;
                // Calls less than 0.1 seconds apart return the stored score unchanged and leave
                // LastRecompute alone, so the elapsed time keeps accumulating until the next real
                // recompute.
                if (0.1 <= deltadecay)
                {
                    LastRecompute = now;
                    delta = _availability - 0.5;
                    // Example: from 0.25, after 10 seconds the deviation is -0.25·e^-1 ≈ -0.092,
                    // giving about 0.408. After 17 seconds it is -0.25·e^-1.7 ≈ -0.046, giving
                    // about 0.454, which is above the threshold and clears the errors.
                    deltadecay = delta * Math.Exp(-RecoveryRate * deltadecay);
                    _availability = 0.5 + deltadecay;
                    if (Threshold < _availability)
                    {
                        _errors.Clear();
                    }
                }
                return _availability;
            }
        }
    }
}
namespace Common
{
    /// <summary>A sigmoid timeout controller.</summary>
    public class SigmoidTimer
    {
        /// <summary>
        /// Report weights the old rate 20 to 1 against each new outcome.
        /// </summary>
        private const double MAV = 20;
        /// <summary>
        /// Makes the sigmoid argument run from -4 at a success rate of 1 to +4 at a rate of 0.
        /// </summary>
        private const double QX = 4;
        private double _successrate;
        private double _minimumdelay;
        private double _maximumdelay;

        /// <summary>
        /// Each setter recomputes Timeout at once.
        /// </summary>
        public double MinimumDelay
        {
            get => _minimumdelay;
            set { _minimumdelay = value; UpdateTimeout(); }
        }

        public double MaximumDelay
        {
            get => _maximumdelay;
            set { _maximumdelay = value; UpdateTimeout(); }
        }

        public double SuccessRate => _successrate;

        public double Timeout { get; private set; }

        /// <summary>Create a new instance of a sigmoid timeout component.</summary>
        public SigmoidTimer()
        {
            // Timeout values computed during these two assignments are overwritten by Reset.
            MinimumDelay = 1;
            MaximumDelay = 60;
            // Reset sets the rate and recomputes Timeout.
            Reset();
        }

        /// <summary>Create a new instance of a sigmoid timer with a given initial success rate.</summary>
        public SigmoidTimer(double initialrate) : this()
        {
            // The rate is used as given, with no clamping; rates outside 0 to 1 push the sigmoid
            // argument past ±4.
            _successrate = initialrate;
            UpdateTimeout();
        }

        /// <summary>Reset the success rate back to its safe default.</summary>
        public void Reset()
        {
            // At 0.9 the argument is -4+8·0.1 = -3.2, the sigmoid is about 0.039, and with the
            // default delays Timeout is about 1+59·0.039 ≈ 3.31.
            _successrate = 0.9;
            UpdateTimeout();
        }

        /// <summary>Report a request operation.</summary>
        /// <param name="success">Report <c>true</c> if the operation was successful, else <c>false</c>.</param>
        public void Report(bool success)
        {
            // Example from 0.9: a failure gives 18/21 ≈ 0.857 and a success gives 19/21 ≈ 0.905.
            _successrate = (_successrate * MAV + (success ? 1 : 0)) / (MAV + 1);
            UpdateTimeout();
        }

        private void UpdateTimeout()
        {
            /*
             * Scale-back the center by [MinimumDelay] and scale the size of the sigmoid output by the overall [MaximumDelay]
             */
            double scale = MaximumDelay - MinimumDelay;
            // Example with delays 1 and 60: a rate of 1 gives about 2.06, 0.5 gives 30.5, and 0
            // gives about 58.9. The result stays strictly between the minimum and maximum delays.
            double k = scale * Sigmoid(-QX + 2 * QX * (1 - _successrate));
            Timeout = MinimumDelay + k;
        }

        private static double Sigmoid(double argument)
        {
            return 1.0 / (1.0 + Math.Exp(-argument));
        }
    }
}
namespace Common
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A simple sparse matrix implementation.
    /// </summary>
    public class SparseMatrix<E>
    {
        /// <summary>
        /// Highest row and column index seen; the reported dimensions are these plus one, so they
        /// are never below one.
        /// </summary>
        private int _maxrow;
        private int _maxcol;
        /// <summary>
        /// Row index to a dictionary of column to value. Only non-default values are stored, and a
        /// row is dropped once its last value is removed.
        /// </summary>
        private readonly Dictionary<int, Row> _rows;

        public int RowCount => _maxrow + 1;
        public int ColumnCount => _maxcol + 1;

        /// <summary>
        /// Dictionary key order, not sorted by row index.
        /// </summary>
        public IEnumerable<int> NonEmptyRows => _rows.Keys;
        public IEnumerable<int> EmptyRows
        {
            get
            {
                for (int r = 0; r < RowCount; ++r)
                {
                    if (!_rows.ContainsKey(r))
                    {
                        yield return r;
                    }
                }
            }
        }
        public int NumberOfNonEmptyRows => _rows.Count;

        /// <summary>
        /// Example: (3, 4) gives highest indices 2 and 3; a count of 0, 1 or less still yields one
        /// row and one column.
        /// </summary>
        public SparseMatrix(int rows = 0, int columns = 0)
        {
            _rows = new Dictionary<int, Row>();
            _maxrow = rows > 1 ? rows-1 : 0;
            _maxcol = columns > 1 ? columns-1 : 0;
        }

        private class Row : Dictionary<int, E>
        {
        }

        public string ToDebugString()
        {
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r < RowCount; r++)
            {
                _rows.TryGetValue(r, out Row row);
                // A "-" prefix marks rows with no stored values. Cells are right-padded to eight
                // characters, with "." for null; a default value type such as 0 prints through
                // ToString.
                sb.Append(row == null ? "- " : "  ");
                foreach (E v in GetRow(r))
                {
                    string t = ReferenceEquals(v, null) ? "." : v.ToString();
                    sb.Append(t.PadLeft(8));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a new array of ColumnCount entries; missing cells and unknown rows read as
        /// default(E), because TryGetValue writes the default into the slot.
        /// </summary>
        public IEnumerable<E> GetRow(int r)
        {
            E[] row = new E[ColumnCount];
            if (_rows.TryGetValue(r, out Row Row))
            {
                for (int c = 0; c < ColumnCount; c++)
                {
                    Row.TryGetValue(c, out row[c]);
                }
            }
            return row;
        }

        public IEnumerable<E> GetColumn(int c)
        {
            E[] column = new E[RowCount];
            for (int r = 0; r < RowCount; r++)
            {
                if (_rows.TryGetValue(r, out Row row))
                {
                    row.TryGetValue(c, out column[r]);
                }
            }
            return column;
        }

        /// <summary>
        /// Indices outside the stored cells return default(E) instead of throwing.
        /// </summary>
        public E Get(int r, int c)
        {
            E value = default(E);
            if (_rows.TryGetValue(r, out Row row))
            {
                row.TryGetValue(c, out value);
            }
            return value;
        }

        public void Set(int r, int c, E value)
        {
            Row row;
            // Storing the default value means clearing the cell, so defaults never occupy space.
            bool isEmpty = EqualityComparer<E>.Default.Equals(value, default(E));
            if (!_rows.TryGetValue(r, out row))
            {
                if (!isEmpty)
                {
                    row = new Row();
                    _rows.Add(r, row);
                    row[c] = value;
                }
            }
            else
            {
                if (!isEmpty)
                {
                    row[c] = value;
                }
                else
                {
                    // The row is removed from _rows only when this removal emptied it.
                    if (row.Remove(c) && !row.Any())
                    {
                        _rows.Remove(r);
                    }
                }
            }
            // Dimensions grow even when nothing is stored and never shrink. Example: Set(5, 2, 0)
            // on an empty int matrix makes RowCount 6 and ColumnCount 3.
            _maxrow = System.Math.Max(_maxrow, r);
            _maxcol = System.Math.Max(_maxcol, c);
        }
    }
}
