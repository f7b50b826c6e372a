/*
 * Transport record with the operation counters of the I/O context monitor, filled by
 * IoMonitorMISource.
 */
namespace DORLERIA.Management.Data
{
    public class IoContextMonitorMI
    {
        public long TotalNumberOfOperations;
        public long NumberOfActiveOperations;
    }
}
