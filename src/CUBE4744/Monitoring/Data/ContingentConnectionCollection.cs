/*
 * Reply shapes for the connection listing. The collection hands its Connections list to
 * RecordSource as its records, and each result is one row holding a remote endpoint and a remote
 * address.
 */
using System.Collections.Generic;

using QUASADEX.Commands;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentConnectionCollection : RecordSource<ContingentConnectionResult>
    {
        public List<ContingentConnectionResult> Connections;

        public override IEnumerable<object> GetRecords() => Connections;
    }

    public class ContingentConnectionResult
    {
        [Common.ColumnDescriptor(IsHidden = true, ColumnWidth="400px")]
        public string EndPoint;

        [Common.ColumnDescriptor("StorageKey", IsHidden = true, ColumnWidth = "100px")]
        public string RemoteSAddress;
    }
}
