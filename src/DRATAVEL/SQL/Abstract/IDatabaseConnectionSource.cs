using System;
using System.Data;

namespace DRATAVEL.SQL.Abstract
{
    /// <summary>
    /// Gives the connection factory a database accessor opens its connections with, so that other
    /// work (backup, replication) can open connections to the same database.
    /// </summary>
    public interface IDatabaseConnectionSource
    {
        Func<IDbConnection> ConnectionFactory { get; }
    }
}
