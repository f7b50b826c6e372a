/*
 * Wraps the contingent listing's status rows so that RecordSource returns Items as its records.
 */
using System.Collections.Generic;

using QUASADEX.Commands;

namespace CUBE4744.Monitoring.Data
{
    public class ContingentStatusCollection : RecordSource<ContingentStatusResult>
    {
        public List<ContingentStatusResult> Items;

        public override IEnumerable<object> GetRecords() => Items;
    }
}
