using DORLERIA.Interfaces;
using Security.Context;

namespace DORLERIA.Namespaces
{
    /// <summary>A namespace whose content is read and written under a user's security context.</summary>
    public interface INamespaceWithSecurity
        : INamespace, INamespaceWithURI, INamespaceWithLabel, INamespaceWithRepository
    {
        ISecurityContext Security { get; }
    }
}
