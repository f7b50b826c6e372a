using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Data;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Client
{
    /// <summary>
    /// Schema host on a VDB database: tables and procedures are looked up in the engine's
    /// catalog and created or altered by DDL built from the template's text.
    /// </summary>
    public class VdbSchemaHost : ISqlSchemaHost
    {
        private const SqlSchemaObjectType SupportedTypes = SqlSchemaObjectType.table | SqlSchemaObjectType.procedure;

        public string ConnectionString { get; }

        public VdbSchemaHost(string connectionstring)
        {
            ConnectionString = connectionstring ?? throw new ArgumentNullException(nameof(connectionstring));
        }

        public IDbConnection GetConnection()
        {
            var connection = new VdbConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype) => (sotype & ~SupportedTypes) == 0;

        public bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name)
        {
            using (var connection = (VdbConnection)GetConnection())
            {
                var catalog = ((IDataEngineAdapter)connection.GetService(typeof(IDataEngineAdapter))).Parser.Catalog;
                switch (sotype)
                {
                    case SqlSchemaObjectType.table: return catalog.Tables.Any(t => t.MatchName(name));
                    case SqlSchemaObjectType.procedure: return catalog.Procedures.Any(p => p.MatchName(name));
                }
            }
            throw new NotSupportedException($"E2293-03: VDB schema object-type {sotype} was not supported.");
        }

        public void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail, bool update)
        {
            string keyword;
            switch (sotype)
            {
                case SqlSchemaObjectType.table: keyword = "TABLE"; break;
                case SqlSchemaObjectType.procedure: keyword = "PROCEDURE"; break;
                default: throw new NotSupportedException($"E2293-04: VDB schema object-type {sotype} was not supported.");
            }
            // the objects of a catalog live in a schema: a new catalog gets its default one first
            using (var connection = (VdbConnection)GetConnection())
            {
                if (!((IDataEngineAdapter)connection.GetService(typeof(IDataEngineAdapter))).Parser.Catalog.Schemas.Any())
                    ExecuteBatch("CREATE SCHEMA user");
            }
            ExecuteBatch((update ? "ALTER " : "CREATE ") + keyword + " " + name + " " + sqltail);
        }

        /// <summary>
        /// A script may hold several batches separated by lines that read GO.
        /// </summary>
        public void InstallUpgradeScript(string sql)
        {
            foreach (var batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(e => e.Trim().Length > 0))
                ExecuteBatch(batch);
        }

        private void ExecuteBatch(string sql)
        {
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
