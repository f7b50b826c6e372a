/*
 * Exposes an engine adapter through the IDbConnection interface. The adapter is either supplied at
 * construction and treated as shared, or created lazily from ConnectionString through
 * ConnectionStringParser the first time Statement is read. Open, State and GetService all go
 * through that lazy value, while Close hands back to ConnectionPool only an adapter this instance
 * created itself.
 */
using System;
using System.Data;
using System.Data.Common;
using SOLDATRA.Diagnostics;
using SOLDATRA.Interfaces;
using Common;


namespace SOLDATRA.Client
{
    public sealed class VdbConnection : IDbConnection, IServiceProvider
    {
        private readonly IDataEngineAdapter _cshared = null;                // Instance settings
        /// <summary>
        /// Resolved on the first read of Statement; every later read returns the same adapter.
        /// </summary>
        private readonly Lazy<IDataEngineAdapter> _adapter = null;        
        private IDataEngineAdapter _ccreated = null;        // Adapter created by this instance

        public string ConnectionString { get; set; }

        public int ConnectionTimeout { get; set; }

        public string Database { get; set; }

        internal IDataEngineAdapter Statement => _adapter.Value;
        
        public VdbConnection()
        {
            _adapter = new Lazy<IDataEngineAdapter>(() => CreateAdapter());
        }

        public VdbConnection(IDataEngineAdapter adapter)
        {
            _cshared = adapter;
            // A null adapter argument makes this constructor behave like the parameterless one,
            // which parses ConnectionString on demand.
            _adapter = new Lazy<IDataEngineAdapter>(() => _cshared ?? CreateAdapter());
        }

        public VdbConnection(string connectionstring) : this()
        {
            ConnectionString = connectionstring;
        }

        private bool Verbose => ClassTrace.IsTraceEnabled(GetType());

        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                // The header pads the connection's text to 30 characters, so traced messages line
                // up.
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        /// <summary>
        /// Reached only through the Lazy value, so ConnectionString must be set before the adapter
        /// is first needed.
        /// </summary>
        private IDataEngineAdapter CreateAdapter()
        {
            var parser = new ConnectionStringParser();
            _ccreated = parser.ParseConnectionString(ConnectionString);
            Trace(Verbose, "M4273-15: VDB using adapter [" + _ccreated?.ToString() + "].");
            return _ccreated;
        }

        public IDbTransaction BeginTransaction(System.Data.IsolationLevel il) => new VdbTransaction(this);

        public IDbTransaction BeginTransaction() => new VdbTransaction(this);

        public void ChangeDatabase(string databaseName)
        {
            throw new NotImplementedException();
        }

        public IDbCommand CreateCommand() => new VdbCommand(this);

        public void Open()
        {
            // For a connection built from a string, reading Statement here is what creates the
            // adapter; an adapter that already reports itself open is not opened again.
            if (!Statement.IsOpen)
            {
                Trace(Verbose, "M4273-15: VDB open ...");
                Statement.Open();
            }
        }
       
        public void Close()
        {
            if (_ccreated != null)                          // Fanstastic nutjob trick: adapters can have many VdbConnections, but what if the same VdbConnection
            {                                               // previously opened and closed by mistake by the client?
                Trace(Verbose, "M4273-15: VDB close.");
                ConnectionPool.Instance.ReleaseAdapter(_ccreated);
                _ccreated = null;
            }
        }

        public ConnectionState State => GetConnectionState();

        public DataTable GetSchema()
        {
            throw new NotImplementedException("E4460-14: TODO: VdbConnection.GetSchema");
        }
                
        public void Dispose() => Close();

        /// <summary>
        /// Returns the connection for any type it can be assigned to, such as IDbConnection or
        /// object, returns the adapter for IDataEngineAdapter (creating it if needed), and returns
        /// null otherwise.
        /// </summary>
        public object GetService(Type stype)
        {
            if (stype.IsAssignableFrom(GetType()))
            {
                return this;
            }
            else if (stype == typeof(IDataEngineAdapter))
            {
                return Statement;
            }
            else
            {
                return null;
            }
        }

        internal void ReportCall(VdbCallReport report)
        {
            VdbStatisticsCollector.Instance.ReportCall(report);
        }

        private ConnectionState GetConnectionState()
        {
            ConnectionState state;
            // Before the adapter exists the state is Closed, and checking it does not create one.
            if (!_adapter.IsValueCreated)
            {
                state = ConnectionState.Closed;
            }
            else
            {
                state = Statement.IsOpen ? ConnectionState.Open : ConnectionState.Closed;
            }
            return state;
        }

    }

}
