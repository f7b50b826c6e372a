/*
 * Storage that returns a new VolatileCatalog on every call, whatever the datasource.
 */
using Security.Catalogs;
using Security.Interfaces;

namespace Security.Persistence
{
    public class VolatileStorage : Storage
    {
        public override ICatalog OpenCatalog(object datasource)
        {
            return new VolatileCatalog();
        }
    }
}
