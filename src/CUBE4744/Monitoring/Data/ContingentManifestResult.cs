/*
 * One manifest row returned by the overview operation; Actions carries the text for the hidden
 * actions-menu column.
 */
using Common;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentManifestResult
    {
        [ColumnDescriptor("ActionsMenu", IsHidden = true, ColumnWidth="20px",Label="{CV.R.ActionsColumn.Label}")]
        public string Actions;

        public string ContingentName;

        public string DisplayName;
    }
}
