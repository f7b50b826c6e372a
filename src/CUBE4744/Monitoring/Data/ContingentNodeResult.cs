/*
 * Row type for the node listing, whose ColumnDescriptor attributes describe how the client
 * presents each field. SAddress, IsConsensusNode and UPN are the only columns not marked IsHidden.
 * Some hidden columns take their labels from resource keys, and Actions holds menu text of the
 * kind MenuBuilder's node overload returns.
 */
using Common;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentNodeResult 
    {
        [ColumnDescriptor("ActionsMenu", IsHidden = true, ColumnWidth= "20px", Label= "{CV.R.ActionsColumn.Label}")]
        public string Actions;

        [ColumnDescriptor()]
        public string SAddress;

        [ColumnDescriptor("NetworkAddress", IsHidden = true)]
        public string SAddress8;

        [ColumnDescriptor("NetworkName", IsHidden = true)]
        public string NetworkName;

        [ColumnDescriptor("KeyIdentifier", IsHidden = true)]
        public string KeyIdentifier;

        [ColumnDescriptor()]
        public bool IsConsensusNode;

        [ColumnDescriptor(IsHidden = true, Label = "{CV.R.Column.NumberOfKeys}")]
        public long NumberOfKeys;

        [ColumnDescriptor(IsHidden = true, Label = "{CV.R.Column.NumberOfNodes}")]
        public int NumberOfNodes;

        [ColumnDescriptor()]
        public string UPN;

        [ColumnDescriptor("StorageKey", IsHidden = true)]
        public string StorageKey;

        [ColumnDescriptor(IsHidden = true)]
        public decimal BSUsed;

        [ColumnDescriptor(IsHidden = true)]
        public long ActiveQuota;

    }
}
