using System.Data;

namespace Common.Data
{
    /// <summary>
    /// A database that a SqlSchemaInstaller can install schema objects into.
    /// </summary>
    public interface ISqlSchemaHost
    {
        /// <summary>
        /// Returns a new, open connection; the caller disposes it.
        /// </summary>
        IDbConnection GetConnection();

        /// <summary>
        /// True when every kind in the (OR-ed) argument can be installed.
        /// </summary>
        bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype);

        bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name);

        /// <summary>
        /// Creates the object, or alters it when update is set; sqltail is the text that follows
        /// the object's name.
        /// </summary>
        void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sqltail, bool update);

        void InstallUpgradeScript(string sql);
    }
}
