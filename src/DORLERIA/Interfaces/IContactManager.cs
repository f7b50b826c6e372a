using System;
using System.Threading.Tasks;
using DORLERIA.Manifest;
using Security.Context;

namespace DORLERIA.Interfaces
{
    /// <summary>The workspace's contacts: certificates of other users, found by user name.</summary>
    public interface IContactManager : IDisposable
    {
        /// <summary>Loads the certificate of a manifest entry and adds it to the contacts (stored when asked).</summary>
        Task<ISecurityContext> Add(IManifestEntry mentry, bool store = true);
        /// <summary>The contact of a user name, or null.</summary>
        IContactReference Lookup(string username);
    }
}
