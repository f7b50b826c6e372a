/*
 * Defines the dataset named "Dashboard", which holds a single BucketTable exposed as Buckets for
 * the dashboard manager.
 */
using System.Data;
using System.Windows.Forms;
using Common;
using Common.Xml;
using DORLERIA.Serialization;
using DORLERIA.Dashboard.Tables;

namespace DORLERIA.Dashboard
{
    public class DashboardDataSet : DataSet
    {
        public BucketTable Buckets { get; }
        public DashboardDataSet() : base("Dashboard")
        {
            Buckets = new BucketTable();
            Tables.Add(Buckets);
        }
    }
}
