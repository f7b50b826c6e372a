/*
 * Runs the DORLERIA schema installer at most once per connection string and caches the outcome.
 * Install checks for a schema host type, then gets or creates the entry for the connection string
 * under a lock. Reading the entry's Lazy result runs InstallWork the first time, and later Install
 * calls with the same connection string reuse that result. Clear empties the map, so the next
 * Install reinstalls.
 */
using System;
using System.Collections.Generic;
using DORLERIA.Database;
using Common;
using Common.Data;

namespace DORLERIA.FileSystems
{
    // Installs the database schema once per connection string.
    public static class DORLERIA4260DatabaseInstaller
    {
        /// <summary>
        /// Only gates debug traces; warnings are always logged.
        /// </summary>
        private static bool Verbose
        => ClassTrace.IsTraceEnabled(typeof(DORLERIA4260DatabaseInstaller));

        private static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if(condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", nameof(DORLERIA4260DatabaseInstaller), message)
                    .WithData(data).Submit();
            }
        }

        public static bool Install(DatabaseBinding binding)
        {
            bool done = false;

            if(null != binding.SchemaHostType)
            {
                // Reading InstallResult triggers the install if it has not run yet, and any
                // exception from InstallWork leaves Install here.
                var result = GetEntry(binding).InstallResult;
                done = true;
            }
            else
            {
                // Returns false without adding anything to the map.
                Trace(true, LogSeverity.warning, $"M4820-13: schema host unavailable for provider {binding.Provider}.");
            }

            return done;
        }

        public static void Clear()
        {
            lock(_installmap)
            {
                _installmap.Clear();
            }
        }

        private class CsEntry
        {
            private readonly Lazy<SqlSchemaInstallerResult> _result;

            public DatabaseBinding Binding { get; }
            public SqlSchemaInstallerResult InstallResult => _result.Value;

            public CsEntry(DatabaseBinding binding)
            {
                Binding = binding;
                // The default Lazy mode runs InstallWork once even under concurrent reads and also
                // caches a thrown exception, so a failed install is rethrown rather than retried
                // until Clear.
                _result = new Lazy<SqlSchemaInstallerResult>(() => InstallWork(Binding));
            }
        }

        private static readonly Dictionary<string, CsEntry> _installmap = new Dictionary<string, CsEntry>();

        private static SqlSchemaInstallerResult InstallWork(DatabaseBinding binding)
        {
            ISqlSchemaHost schemahost;
            SqlSchemaInstallerResult r;
            
            try
            {
                schemahost = DbConnectionFactory.GetSchemaHost(binding);            
                r = new SqlSchemaInstaller(schemahost).Install(new DORLERIADatabaseSchema());
                Trace(Verbose, LogSeverity.debug, $"M4260-11: schema validation completed:", r.ToDebugString());
            }
            catch(Exception ex)
            {
                Trace(true, LogSeverity.warning, "W5011-02: schema validation error:", binding.ToDebugString(), ex);
                // Logs the binding first, then rethrows with the original stack trace.
                throw ex.PreserveStackTrace();
            }

            return r;
        }

        private static CsEntry GetEntry(DatabaseBinding binding)
        {
            var cs = binding.ConnectionString;
            CsEntry entry;

            lock(_installmap)
            {
                // The key is the raw connection string, so a later binding with an equal string
                // reuses the first binding's entry.
                if(!_installmap.TryGetValue(cs, out entry))
                {
                    entry = new CsEntry(binding);
                    _installmap.Add(cs, entry);
                }
            }

            return entry;
        }
    }
}
