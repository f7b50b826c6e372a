using System.Collections.Generic;
using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    /// <summary>The outermost context of a write: the change-set given to it and the content transfers it gathered.</summary>
    public interface IWriteContextRoot : IWriteContext
    {
        /// <summary>The change-set being written.</summary>
        ChangeSet InputChangeSet { get; }
        /// <summary>The stream contents to transfer to repositories once the block is written.</summary>
        IEnumerable<StreamContentTransfer> Transfers { get; }
    }
}
