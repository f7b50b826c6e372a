/*
 * One row per contingent in the listing and connect replies. ViewerOperation.ConvertToStatusResult
 * fills the name, display name, IsSimulator and Actions, and the connect operation sets
 * IsConnected.
 */
using Common;
using QUASADEX.Database;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentStatusResult
    {
        [ColumnDescriptor("ActionsMenu", IsHidden = true, ColumnWidth = "20px", Label = "{CV.R.ActionsColumn.Label}")]
        public string Actions;

        [ColumnDescriptor("ContingentLink", IsHidden = true, ColumnWidth = "300px")]
        public string ContingentName;

        public string DisplayName;

        [ColumnDescriptor()]
        public bool IsSimulator;

        [ColumnDescriptor()]
        public bool IsRunning;

        [ColumnDescriptor()]
        public bool IsConnected;
    }
}
