using System;
using System.Data;

namespace DORLERIA.Dashboard
{
    /// <summary>
    /// Describes miscellaneous item usage reports reported to the dashboard manager.
    /// </summary>
    public class ItemUsageReport
    {
        /// <summary>
        /// URI is the row key. Reporting the same URI again updates its last access time.
        /// </summary>
        public string URI;
        public string ContainerURI;
        public ItemUsageEvent Event;
    }
    /// <summary>
    /// Describes read parameters used to obtain usage information reported to the dashboard manager.
    /// </summary>
    public class DashboardReadParameters
    {
        /// <summary>
        /// Time bounds for a read.
        /// </summary>
        public DateTime StartTime;
        public DateTime EndTime;
    }


    /// <summary>
    /// Describes an individual item's status as determined by the dashboard manager.
    /// </summary>
    public class DashboardItemStatus
    {
        /// <summary>
        /// ID and Relevance are not filled by the dashboard manager.
        /// </summary>
        public int ID;
        public DateTime FirstSeen; // Became known to the dashboard manager.
        public DateTime LastAccess; // Last time received an item usage report.
        public string WorkspaceURI;
        public double Relevance;
    }
  
}
namespace DORLERIA.Dashboard.Tables
{
    /// <summary>
    /// One row per URI. The primary key forbids duplicates and nulls.
    /// </summary>
    public class BucketTable : DataTable
    {
        public BucketTable() : base("Bucket")
        {
            var uriCol = this.Columns.Add("URI", typeof(string));
            uriCol.AllowDBNull = false;

            // Both dates are set by the manager, and FirstSeen is set once.
            this.Columns.Add("FirstSeen", typeof(DateTime));
            this.Columns.Add("LastAccess", typeof(DateTime));

            this.Columns.Add("ContainerURI", typeof(string));

            this.PrimaryKey = new DataColumn[] { uriCol };
        }


    }
}
