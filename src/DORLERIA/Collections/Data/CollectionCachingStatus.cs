/*
 * Holds where a collection is cached: a connection string and a container file.
 */
using DORLERIA.Changes;

namespace DORLERIA.Collections.Data {

    public class CollectionCachingStatus {
        public string ConnectionString;
        public string ContainerFile;
    }

}
