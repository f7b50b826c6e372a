using Security.Context;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

namespace DORLERIA.Database
{
    /// <summary>
    /// A namespace whose content is read and written under a security context, and stored in its
    /// repository.
    /// </summary>
    public interface INamespaceWithSecurity
        : INamespace,
        INamespaceWithURI,
        INamespaceWithLabel,
        INamespaceWithRepository
    {
        /// <summary>
        /// Gets the security context that governs access to the namespace (null when none).
        /// </summary>
        ISecurityContext Security { get; }
    }
}
