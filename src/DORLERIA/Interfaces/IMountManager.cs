using System.Threading.Tasks;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;

namespace DORLERIA.Interfaces
{
    /// <summary>The mount table of a workspace: which collections are mounted where, and how they fared.</summary>
    public interface IMountManager
    {
        /// <summary>The records of the mount table matching the query (all of them when null).</summary>
        Task<MountTableRecord[]> ReadMountRecords(MountTableQuery query = null);
        /// <summary>Adds or updates a record.</summary>
        Task Register(MountTableRecord record);
        /// <summary>Removes the record of a collection.</summary>
        Task Delete(string collectionuri);
        /// <summary>Records the outcome of mount attempts.</summary>
        Task Report(MountTableResult[] results);
        /// <summary>Records the current state of a mounted collection.</summary>
        Task Report(ICollectionHost colhost);
        /// <summary>Writes the table to its file.</summary>
        Task Save();
    }
}
