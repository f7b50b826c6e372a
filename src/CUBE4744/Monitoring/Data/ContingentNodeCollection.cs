/*
 * Wraps the node rows so that RecordSource returns Nodes as its records.
 */
using System.Collections.Generic;

using QUASADEX.Commands;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentNodeCollection : RecordSource<ContingentNodeResult>
    {
        public List<ContingentNodeResult> Nodes;

        public override IEnumerable<object> GetRecords() => Nodes;
    }
}
