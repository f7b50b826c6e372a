using System;
using DORLERIA.Collections;

namespace DORLERIA.Interfaces
{
    /// <summary>Per-workspace extensions, made once by a factory and kept by the workspace.</summary>
    public interface IWorkspaceServices
    {
        /// <summary>The workspace's extension of type T, made by the factory on first request.</summary>
        T GetExtension<T>(Func<ICollectionManagerBase, T> factory);
    }
}
