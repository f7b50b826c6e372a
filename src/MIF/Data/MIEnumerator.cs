/*
 * Plain record pairing an implementation name with a management domain id.
 */
namespace MIF.Data
{
    public class MIEnumerator
    {
        public string Implementation;
        public string ManagementDomainID;
    }
}
