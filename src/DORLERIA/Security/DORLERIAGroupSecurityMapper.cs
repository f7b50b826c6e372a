/*
 * A group security mapper whose only code is its constructor, which wires the base mapper to a
 * collection manager's resolver, manifest cache and defaults.
 */
using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Security.Collections;
using DORLERIA.Security.Data;
using DORLERIA.Security.Publications;
using DORLERIA.Streams;
using Common;
using Common.Collections;
using P4536 = Security.P4536;
using Security.Context;
using Security.P4536;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;


namespace DORLERIA.Security
{
    public class DORLERIAGroupSecurityMapper : GroupSecurityMapper
    {
        public DORLERIAGroupSecurityMapper(ICollectionManager workspace, string groupuri, IRepositoryLocator repository = null, ISecurityContext security = null)
        {
            Resolver = new DORLERIACertificateResolver(workspace);
            // A null repository or security context falls back to the workspace's default, so a
            // group can be mapped with only a workspace and a URI.
            Repository = repository ?? workspace.DefaultRepository;
            Actor = security ?? workspace.DefaultSecurity;
            ManifestCache = workspace.ManifestCache;
            CollectionURI = groupuri;
        }
    }
}
