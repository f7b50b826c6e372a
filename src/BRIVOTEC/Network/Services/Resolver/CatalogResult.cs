/*
 * Carries the outcome of a catalog write: whether anything changed, and which adapter entries to
 * forward to.
 */
using System.Collections.Generic;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Services.Resolver
{
    public class CatalogResult
    {
        public bool Modified;
        public List<ServiceAdapterEntry> Forwards;
    }
}
