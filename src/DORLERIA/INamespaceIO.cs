using DORLERIA.Changes;
using DORLERIA.Interfaces;

namespace DORLERIA
{
    /// <summary>Reads and writes a versioned tree as change-sets.</summary>
    public interface INamespaceIO
    {
        /// <summary>Reads the tree, or the part of it the options select.</summary>
        ChangeSet Read(ReadOptions query = null);
        /// <summary>Writes a change-set into the tree and returns what was written.</summary>
        ChangeSet Write(ChangeSet cset, WriteOptions options = null);
    }
}
