using System;
using System.Data;

namespace Common.Data
{
    /// <summary>
    /// Turns a connection string into a binding whose Factory opens new connections, and gives
    /// the schema host for a binding.
    /// </summary>
    public static class DbConnectionFactory
    {
        public static DatabaseBinding GetBinding(string connectionstring)
        {
            var binding = DbProviderDetector.Detect(connectionstring);
            var type = binding.ConnectionClassType;
            var cs = binding.ConnectionString;

            binding.Factory = () => OpenConnection(type, cs);
            return binding;
        }

        /// <summary>
        /// A new schema host on the binding's connection string; providers without one throw.
        /// </summary>
        public static ISqlSchemaHost GetSchemaHost(DatabaseBinding binding)
        {
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));

            if (binding.SchemaHostType == null)
                throw new NotSupportedException($"E2292-03: database provider '{binding.Provider}' has no schema host.");

            return (ISqlSchemaHost)Activator.CreateInstance(binding.SchemaHostType, binding.ConnectionString);
        }

        private static IDbConnection OpenConnection(Type type, string connectionstring)
        {
            var connection = (IDbConnection)Activator.CreateInstance(type);
            try
            {
                connection.ConnectionString = connectionstring;
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }
    }
}
