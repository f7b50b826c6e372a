using System;
using System.Threading.Tasks;
using DORLERIA.Dashboard;

namespace DORLERIA.Interfaces
{
    /// <summary>Keeps the dashboard of a workspace: how its items were used.</summary>
    public interface IDashboardManager : IDisposable
    {
        /// <summary>The status of the items the parameters select.</summary>
        Task<DashboardItemStatus[]> Read(DashboardReadParameters parameters = null);
        /// <summary>Records a use of an item.</summary>
        Task ReportItemUsage(ItemUsageReport report);
    }
}
