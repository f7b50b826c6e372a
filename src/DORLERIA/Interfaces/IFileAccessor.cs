using System;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// One file of the workspace opened under a lock: Open takes the lock and the content, Close
    /// writes the content back and releases the lock.
    /// </summary>
    public interface IFileAccessor
    {
        /// <summary>Path of the file in the workspace.</summary>
        string FileName { get; }
        /// <summary>True between Open and Close.</summary>
        bool IsOpen { get; }
        /// <summary>The content while the file is open.</summary>
        Stream Content { get; }
        /// <summary>Raised when the file is changed by someone else.</summary>
        event EventHandler FileModified;
        Task Open(bool exclusive);
        Task Close();
    }
}
