using System;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>What <see cref="CollectionFactory"/> takes from the workspace it creates entries for.</summary>
    public interface ICollectionFactoryParameters : IServiceProvider
    {
        /// <summary>The repository collections are stored in when none is named.</summary>
        IRepositoryLocator DefaultRepository { get; }
        /// <summary>The security context collections are mounted with when none is named.</summary>
        ISecurityContext DefaultSecurity { get; }
    }
}
