using System;
using System.Threading.Tasks;
using DORLERIA.Dashboard;

namespace DORLERIA.Interfaces
{
    /// <summary>Keeps the usage of the workspace's items, most recent first.</summary>
    public interface IDashboardManager : IDisposable
    {
        /// <summary>The items reported so far, most recently used first.</summary>
        Task<DashboardItemStatus[]> Read(DashboardReadParameters parameters = null);
        /// <summary>Records that an item was used.</summary>
        Task ReportItemUsage(ItemUsageReport report);
    }
}
