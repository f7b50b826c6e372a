/*
 * Service catalog keyed by name. Write stores a resolver element and returns a CatalogResult, and
 * Read lists endpoint descriptors for a service.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Services.Resolver;
using System.Collections.Generic;

namespace BRIVOTEC.Network.Abstract
{
    public interface IServiceCatalog
    {
        IEnumerable<string> Names { get; }

        CatalogResult Write(ServiceResolverElement element);
        IEnumerable<ServiceEndpointDescriptor> Read(string sname);
    }
}
