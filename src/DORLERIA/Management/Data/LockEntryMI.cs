/*
 * Transport record for one entry in the management Locks listing.
 */
namespace DORLERIA.Management.Data
{
    public class LockEntryMI
    {
        public string Path;
        public bool IsExclusive;
    }
}
