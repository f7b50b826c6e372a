using System.Data;

namespace DORLERIA.Database
{
    /// <summary>
    /// A namespace that keeps its collection in a relational database.
    /// </summary>
    public interface INamespaceWithDatabase
    {
        /// <summary>
        /// Gets the URI of the collection kept in the database.
        /// </summary>
        string URI { get; }

        /// <summary>
        /// Opens a new connection to the collection's database.
        /// </summary>
        IDbConnection GetConnection();
    }
}
