/*
 * Holds a connection string, resolves its database binding and installs the schema lazily, the
 * first time either is needed. GetConnection first reads WasSchemaInstalled, which runs the
 * installer once, and then asks the binding's factory for a new connection. Setup failures are
 * logged with the password removed from the connection string and raised as
 * CubeConfigurationException.
 */
using System;
using System.Data;
using Common;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using Security.Context;

namespace DRATAVEL.SQL
{
    /* =============================================================== */
    public class DRATAVELDatabaseFactory : IDbConnectionFactory
    /* =============================================================== */
    {
        /* 0. Initialization
        -------------------------------------------------------------- */
        public DRATAVELDatabaseFactory (string cs)
        {
            // Nothing is validated here: a bad or null connection string surfaces only when
            // Binding or WasSchemaInstalled is first read.
            ConnectionString = cs;
            // Lazy<T> built from a delegate defaults to thread-safe, run-once execution, and it
            // caches an exception as well as a value.
            _binding = new Lazy<DatabaseBinding>(ValidateBinding);
            // Because of that caching, a failed install makes every later WasSchemaInstalled read
            // rethrow the same exception instead of trying again.
            _schemainstalled = new Lazy<bool>(ValidateSchemaInstallation);
        }

        // fields
        public DatabaseBinding Binding => _binding.Value;
        public string ConnectionString { get; }
        private readonly Lazy<DatabaseBinding> _binding;

        public bool WasSchemaInstalled => _schemainstalled.Value;
        private readonly Lazy<bool> _schemainstalled;

        // get binding
        private DatabaseBinding ValidateBinding ()
        {
            return DbConnectionFactory.GetBinding (ConnectionString);
        }

        // check schema
        private bool ValidateSchemaInstallation ()
        {
            try
            {
                // Reading Binding here resolves the binding first, so a binding failure also ends
                // up in the catch block below.
                ISqlSchemaHost host = DbConnectionFactory.GetSchemaHost (Binding);
                SqlSchemaInstaller installer = new SqlSchemaInstaller (host);
                installer.Install (new DRATAVELDatabaseSchema ());
            }
            catch (Exception error)
            {
                // Only the redacted form of the connection string is logged, both as plain data
                // and as formatted data.
                Log.CreateError ()
                    .WithHeader ("E4365-09: CUBE database configuration error:\n" + error.ToSummaryString ())
                    .WithData (RedactConnectionString (ConnectionString))
                    .WithFormattedData (new cd<string> (RedactConnectionString (ConnectionString)))
                    .WithExceptionData (error)
                    .Submit ();

                throw new CubeConfigurationException ("E4365-09: CUBE database configuration error.", error);
            }

            return true;
        }

        // connection string without credentials for logging
        private static string RedactConnectionString (string cs)
        {
            try
            {
                System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = cs };
                // DbConnectionStringBuilder keys are case-insensitive, so "PWD=…" or "password=…"
                // are matched too; the value becomes five asterisks.
                foreach (string key in new[] { "Password", "Pwd" })
                    if (builder.ContainsKey (key))
                        builder[key] = "*****";
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // An unparseable string logs as empty rather than raw, so any credentials in it
                // stay out of the log.
                return string.Empty;
            }
        }

        /* 1. Connection
        -------------------------------------------------------------- */
        // provide connection object
        public IDbConnection GetConnection ()
        {
            // The first call runs the schema installation; an install failure throws from this
            // line as CubeConfigurationException.
            if (!WasSchemaInstalled)
                throw new NotSupportedException ("E4361-21: schema was not installed.");

            // A new connection comes from each call, and the caller must dispose it.
            IDbConnection conn = Binding.Factory.Invoke ();
            return conn;
        }
    }
}
