/*
 * Keeps one data engine adapter for each distinct set of connection parameters, shared by the
 * whole process. GetAdapter reduces the parameters to a hash key and finds or adds an AdapterEntry
 * under a lock on the map. It then reads the entry's Lazy outside that lock, so each entry builds
 * its adapter at most once. Building resolves protection credentials first, then picks the engine
 * and copies directory, driver, catalog, schema and protection onto it. Clear takes every entry
 * out of the map and hands them to a disposal context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.IO;

using Common;
using Security.P4363;
using SOLDATRA.Interfaces;
using SOLDATRA.Engine;
using SOLDATRA.BlockDevices;
using SOLDATRA.Diagnostics;

namespace SOLDATRA.Client
{
    /// <summary>
    /// A process-static collection of data engine adapters that provides
    /// adapter instances for given connection parameters.
    /// </summary>
    public
    class ConnectionPool
    {
        /// <summary>
        /// The default thread-safe Lazy means the private constructor runs once, on the first read
        /// of Instance.
        /// </summary>
        public static ConnectionPool Instance => _instance.Value;


        private static ProtectionManager PM => ProtectionManager.Instance;


        private
        ConnectionPool()
        {
            _adaptermap = new Dictionary<string, AdapterEntry>();
        }


        ~ConnectionPool()
        {
        }


        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(VdbClientPoolTraceFlag));


        private static
        void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(LogSeverity.highlight)
                            .WithHeader("[{0,-30}] {1}", nameof(ConnectionPool), message).WithData(data).Submit();
            }
        }


        /// <summary>
        /// Returns an adapter instance for the given a set of parameters.
        /// </summary>
        /// <param name="parameters">
        /// Parameters passed to [SetupServer] stored procedure.
        /// </param>
        public
        IDataEngineAdapter GetAdapter(ConnectionParameters parameters)
        {
            // Parameter objects with equal non-null values yield the same key and so share an
            // adapter, even when they are different instances.
            string key = MakeKey(parameters);

            AdapterEntry adap;

            // Only lookup and insertion run under the lock; adapter construction happens
            // afterwards, so a slow engine setup for one key does not block callers for other
            // keys.
            lock (_adaptermap)
            {
                if (!_adaptermap.TryGetValue(key, out adap))
                {
                    adap = new AdapterEntry(parameters);

                    _adaptermap.Add(key, adap);

                    Trace(Verbose, "M4280-01: ADB pool " + key + " added:", ObjectDebugFormatter.ToDebugString(parameters));
                }
            }

            try
            {
                // Concurrent callers for one entry wait on the same Lazy and receive the same
                // adapter; because such a Lazy also caches a thrown exception, a failed entry
                // would rethrow on every later call unless it is removed below.
                return adap.Adapter;
            }
            catch
            {
                // A failed creation drops the entry so a later request with equal parameters tries again.
                lock (_adaptermap)
                {
                    AdapterEntry cur;
                    // ReferenceEquals keeps this thread from removing a newer entry that another
                    // caller added for the same key after an earlier removal.
                    if (_adaptermap.TryGetValue(key, out cur) && ReferenceEquals(cur, adap))
                    {
                        _adaptermap.Remove(key);
                    }
                }
                throw;
            }
        } // GetAdapter


        public
        void ReleaseAdapter(IDataEngineAdapter adapter)
        {
        }


            public 
        void Clear()
        {
            // The context is disposed only after the lock block exits, so whatever it does with
            // the queued entries runs outside the map lock.
            using (DisposalContext ctx = new DisposalContext(preservefirst: true))
            {
                lock (_adaptermap)
                {
                    if ( 0  <   _adaptermap.Count )
                    {
                        // The entries themselves are queued, which lets each AdapterEntry.Dispose
                        // skip adapters that were never created.
                        ctx.AddDisposal(_adaptermap.Values);
                        _adaptermap.Clear();
                    }
                }
            }
        }


        /// <summary>
        /// Creates an adapter from the given connection parameters.
        /// </summary>
        private static
        IDataEngineAdapter CreateAdapter(ConnectionParameters p)
        {
            // Credentials are resolved before any engine exists, so a missing credential fails
            // without constructing an adapter.
            ProtectionParameters prot = PopulateProtectionParameters(p);

            IInProcessDataEngineAdapter adap = CreateEngine(p.EngineSelection);

            adap.FilesDirectory = p.DirectoryPath;
            adap.BlockDeviceDriver = p.BlockDeviceDriver;
            adap.CatalogName = p.InitialCatalog;
            adap.SchemaDLL = p.SchemaDLL;
            adap.Protection = prot;

            Trace(Verbose, "M4273-17: ADB pool " + MakeKey(p) + " adapter [" + adap + "] created:", ObjectDebugFormatter.ToDebugString(p));

            return adap;
        }


        private
        static ProtectionParameters PopulateProtectionParameters(ConnectionParameters p)
        {
            ICredential prot_c = null;
            ProtectionParameters param = null;
                
            string keyid = p.SecurityKeyIdentifier;
            string keyalg = p.SecurityMethod;

            // Without a SecurityMethod no protection is set up and SecurityKeyIdentifier is
            // ignored; with one, the credential must resolve or adapter creation throws.
            if (keyalg != null)
            {
                prot_c = PM.GetService(keyalg).LookupCredential(keyid);

                if (prot_c == null)
                {
                    throw new ArgumentException("E4281-05: credential " + keyid + " was unavailable.");
                }

                param = new ProtectionParameters();

                param.Method = keyalg;
                param.KeyIdentifier = keyid;
                param.Credential = prot_c;
            }
            return param;
        } // PopulateProtectionParameters


        private static
        IInProcessDataEngineAdapter CreateEngine(string argument)
        {
            // String switch matching is exact and case-sensitive: null gives the built-in engine,
            // "ObjectFactory" asks the factory, and any other value, such as "objectfactory",
            // falls through to the exception.
            switch (argument)
            {
            case null:
                return new InProcessDataEngineAdapter();

            case "ObjectFactory":
                return ObjectFactory.CreateInstance<IInProcessDataEngineAdapter>();
            }

            throw new ArgumentException(
                "E4260-07: engine selection " + argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
        }


        /// <summary>
        /// Produces a string that identifies the connection based on the given
        /// connection parameters.
        /// </summary>
        private static
        string MakeKey(ConnectionParameters p)
        {
            //  Assemble the parameter string.
            //
            StringBuilder buf = new StringBuilder();

            // Members with null values are left out, so null and unset mean the same; for example
            // Server="s1" and InitialCatalog="c" with all else null give
            // "Server=s1;InitialCatalog=c" (in the order GetDataMembers returns), and that string
            // is hashed.
            var flds = typeof(ConnectionParameters).GetDataMembers();

            foreach (var fld in flds)
            {
                var val = fld.GetValue(p);

                if (val != null)
                {
                    if (0 < buf.Length) buf.Append(";");

                    buf.Append(fld.Name + "=" + val?.ToString());
                }
            }

            // Apply hash to the parameter string.
            //      
            return DigestFormatter.To20String(buf.ToString().ToSHA256());
        }


        private class AdapterEntry
            : IDisposable
        {
            public IDataEngineAdapter Adapter => _adapter.Value;

            public ConnectionParameters Parameters { get; }

            public
            AdapterEntry(ConnectionParameters p)
            {
                this.Parameters = p;

                // The lambda captures the caller's object itself, so changes made to it before the
                // first Adapter read affect what is built, even though the key was fixed earlier.
                _adapter = new Lazy<IDataEngineAdapter>(() => CreateAdapter(p));
            }

            public
            void Dispose() 
            {
                if (!_wasdisposed)
                {
                    _wasdisposed = true;
                    // An adapter that was never created, or whose creation threw, is not forced
                    // into existence just to be disposed.
                    if ( _adapter.IsValueCreated)
                    {
                        _adapter.Value.UnMountOnClose = true;
                        _adapter.Value.Dispose();
                    }
                }
            }

            private readonly Lazy<IDataEngineAdapter> _adapter;

            private bool _wasdisposed;
        }

        /// <summary>
        /// The list of adapters maintained. The key is serves as an identifier
        /// and is generated from a live copy of the values contained in the
        /// instance that it is an entry for.
        /// </summary>
        private readonly Dictionary<String, AdapterEntry> _adaptermap;

        private static readonly Lazy<ConnectionPool> _instance =
            new Lazy<ConnectionPool>(() => new ConnectionPool());
    }
}
