/*
 * Transport record for the management view of a collection manager, filled by
 * CollectionManagerMISource.
 */
using DORLERIA.Collections;

namespace DORLERIA.Management.Data
{
    // M4333-29
    public class CollectionManagerMI
    {
        public string DefaultRepository;
        public string DefaultUserName;

        public bool IsInventoryMounted;
        public string Implementation;
        public string ApplicationHostURI;
    }
}
