/*
 * Mount table filter, with Fetch and Offset for paging.
 */
namespace DORLERIA.Collections.Data {

    public class MountTableQuery {
        public bool AutoMountOnly;
        public string MountPath;
        public string CollectionURI;
        public int Fetch;
        public int Offset;
    }

}
