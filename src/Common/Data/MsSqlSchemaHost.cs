using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common.Data
{
    /// <summary>
    /// Schema host on SQL Server: objects are looked up in sys.objects and created or altered by
    /// DDL built from the template's text.
    /// </summary>
    public class MsSqlSchemaHost : ISqlSchemaHost
    {
        private const SqlSchemaObjectType SupportedTypes =
            SqlSchemaObjectType.table | SqlSchemaObjectType.procedure | SqlSchemaObjectType.function | SqlSchemaObjectType.view;

        public string ConnectionString { get; }

        public MsSqlSchemaHost(string connectionstring)
        {
            ConnectionString = connectionstring ?? throw new ArgumentNullException(nameof(connectionstring));
        }

        /// <summary>
        /// Server and catalog only, so no credentials reach a log.
        /// </summary>
        public override string ToString()
        {
            try
            {
                var b = new SqlConnectionStringBuilder(ConnectionString);
                return $"{GetType().Name}({b.DataSource}/{b.InitialCatalog})";
            }
            catch (ArgumentException)
            {
                return GetType().Name;
            }
        }

        public IDbConnection GetConnection()
        {
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype) => (sotype & ~SupportedTypes) == 0;

        public bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name)
        {
            using (var db = new DbCommandContext(GetConnection(), true))
            {
                db.PrepareSQL("SELECT COUNT(*) FROM sys.objects WHERE object_id = OBJECT_ID(@name) AND type IN (" + GetObjectTypeCodes(sotype) + ")");
                db.AddParameter("@name", name);
                return 0 < Convert.ToInt32(db.Command.ExecuteScalar());
            }
        }

        public void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail, bool update)
        {
            var sql = (update ? "ALTER " : "CREATE ") + GetObjectKeyword(sotype) + " " + name + " " + sqltail;
            ExecuteBatch(sql);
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
            using (var db = new DbCommandContext(GetConnection(), true))
            {
                db.PrepareSQL(sql);
                db.Command.ExecuteNonQuery();
            }
        }

        private static string GetObjectKeyword(SqlSchemaObjectType sotype)
        {
            switch (sotype)
            {
                case SqlSchemaObjectType.table: return "TABLE";
                case SqlSchemaObjectType.procedure: return "PROCEDURE";
                case SqlSchemaObjectType.function: return "FUNCTION";
                case SqlSchemaObjectType.view: return "VIEW";
            }
            throw new NotSupportedException($"E2293-01: SQL schema object-type {sotype} was not supported.");
        }

        // sys.objects type codes of one kind
        private static string GetObjectTypeCodes(SqlSchemaObjectType sotype)
        {
            switch (sotype)
            {
                case SqlSchemaObjectType.table: return "'U'";
                case SqlSchemaObjectType.procedure: return "'P'";
                case SqlSchemaObjectType.function: return "'FN', 'IF', 'TF'";
                case SqlSchemaObjectType.view: return "'V'";
            }
            throw new NotSupportedException($"E2293-02: SQL schema object-type {sotype} was not supported.");
        }
    }
}
