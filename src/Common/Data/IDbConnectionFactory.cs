using System.Data;

namespace Common.Data
{
    /// <summary>
    /// Source of new database connections.
    /// </summary>
    public interface IDbConnectionFactory
    {
        IDbConnection GetConnection();
    }
}
