using System;
using System.Data.SqlClient;
using System.Linq;

namespace Common.Data
{
    /// <summary>
    /// Reads the Provider element of a connection string and names the connection and schema-host
    /// classes for it: MSSQL (the default when no provider is named) or VDB, the embedded engine.
    /// </summary>
    public static class DbProviderDetector
    {
        public const string ProviderParameterName = "Provider";
        public const string MsSqlProvider = "MSSQL";
        public const string VdbProvider = "VDB";

        // The embedded engine sits above this library, so its classes are found by name.
        private const string VdbConnectionTypeName = "SOLDATRA.Client.VdbConnection";
        private const string VdbSchemaHostTypeName = "SOLDATRA.Client.VdbSchemaHost";

        /// <summary>
        /// The binding's connection string is the argument less its Provider element, which the
        /// connection classes do not take. The binding has no Factory yet.
        /// </summary>
        public static DatabaseBinding Detect(string connectionstring)
        {
            if (connectionstring == null)
                throw new ArgumentNullException(nameof(connectionstring));

            var elements = connectionstring.Split(';');
            var provider = elements.Select(GetProviderValue).LastOrDefault(e => e != null) ?? MsSqlProvider;

            var binding = new DatabaseBinding
            {
                Provider = provider.ToUpperInvariant(),
                ConnectionString = string.Join(";", elements.Where(e => GetProviderValue(e) == null && e.Trim().Length > 0)),
            };

            switch (binding.Provider)
            {
                case MsSqlProvider:
                    binding.ConnectionClassType = typeof(SqlConnection);
                    binding.SchemaHostType = typeof(MsSqlSchemaHost);
                    break;

                case VdbProvider:
                    binding.ConnectionClassType = FindType(VdbConnectionTypeName, binding.Provider);
                    binding.SchemaHostType = typeof(DbProviderDetector).Assembly.GetType(VdbSchemaHostTypeName);
                    break;

                default:
                    throw new NotSupportedException($"E2292-01: database provider '{provider}' was not supported.");
            }

            return binding;
        }

        // value of a "Provider=..." element, or null for any other element
        private static string GetProviderValue(string element)
        {
            var pos = element.IndexOf('=');
            return pos > 0 && string.Equals(element.Substring(0, pos).Trim(), ProviderParameterName, StringComparison.OrdinalIgnoreCase)
                ? element.Substring(pos + 1).Trim()
                : null;
        }

        private static Type FindType(string name, string provider)
        {
            return typeof(DbProviderDetector).Assembly.GetType(name)
                ?? throw new NotSupportedException($"E2292-02: database provider '{provider}' was not available ({name}).");
        }
    }
}
