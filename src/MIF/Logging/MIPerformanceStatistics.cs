namespace MIF.Logging
{
    using System.Linq;
    using System.Threading.Tasks;
    using Common;
    using Common.Statistics;
    using MIF.Converters;
    using MIF.Data;
    using MIF.Logging.Data;

    /// <summary>
    /// Serves performance counters through the MI manager; each query is answered synchronously as
    /// a completed task.
    /// </summary>
    public class MIPerformanceStatistics : IMISource
    {
        public MIPerformanceStatistics()
        {
            MIManager.Instance.Register(this, new MISourceParameters { Key = "PerformanceMonitor" });
        }
        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result;
            MIQueryAnalyzer qa = new MIQueryAnalyzer(query);
            if (qa.NumberOfSegments == 0)
            {
                result = this.CreateResult().WithRecordSet(this.GetSelfRS()).WithRecordSet(this.GetCollectionsRS());
            }
            else
            {
                string name = qa.Names.First();
                switch (name)
                {
                    case "Counters":
                        result = this.GetCounters();
                        break;

                    default:
                        // Unlike the log collector, an unknown path throws to the caller instead
                        // of giving an error result.
                        throw new System.NotSupportedException($"E4125-15: MIFL query {qa.Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not supported.");
                }
            }

            return Task.FromResult<MIResult>(result);
        }
        protected MIResult CreateResult(string path = null)
        {
            // Origin identifies this source by its type name in every result.
            return new MIResult { Origin = this.GetType().Name, ContainerPath = path };
        }
        private MIRecordSet GetSelfRS()
        {
            return MIRecordSetFactory.CreateSelf(
                new PerformanceMonitorMI
                {
                    Implementation = this.GetType().AssemblyQualifiedName,
                });
        }

        private MIRecordSet GetCollectionsRS()
        {
            return MIRecordSetFactory.CreateCollection(new MICollection("Counters"));
        }
        private MIResult GetCounters()
        {
            MIResult result;
            MIRecordSet recordset = MIRecordSetFactory.Create("Counters", PerformanceMonitor.Instance.GetStatus().Select(ConvertPerformanceData), MIRecordSetFlags.None);
            result = this.CreateResult().WithRecordSet(recordset);
            return result;
        }

        private PerformanceStatusMI ConvertPerformanceData(PerformanceStatus status)
        {
            PerformanceStatusMI mi = new PerformanceStatusMI();
            mi.EventKey = status.EventKey;
            // Duration holds the average duration, not a total.
            mi.Duration = status.AverageDuration;
            mi.Throughput = status.Throughput;
            mi.Count = status.Count;
            return mi;
        }
    }
}
