using System.Linq;
using Common.Statistics;
using MIF;
using MIF.Logging;
using MIF.Logging.Data;
using Xunit;

namespace Security.Tests.MIF
{
    public class MIPerformanceStatisticsTests
    {
        private static MIResult Query(params string[] path)
        {
            var task = MIManager.Instance.Query(new MIQuery(path));
            Assert.True(task.Wait(10000));
            return task.Result.Results.Single();
        }

        [Fact]
        public void TimedEventsAreServedAsCountersAndUnknownPathsFail()
        {
            using (var e = new PerformanceEvent("mif-test-event"))
            {
                e.NumberOfEvents = 3;
            }
            PerformanceMonitor.Instance.ReportEvent(new PerformanceData { EventKey = "mif-test-event", Count = 1, Duration = 4 });

            var source = new MIPerformanceStatistics();
            try
            {
                var counter = Query("PerformanceMonitor", "Counters").RecordSets.Single().Items
                    .Cast<PerformanceStatusMI>().Single(c => c.EventKey == "mif-test-event");
                Assert.Equal(4, counter.Count);
                // The average is the reports' total duration over their count: (~0 + 4) / 4.
                Assert.InRange(counter.Duration, 1.0, 1.1);

                // Unlike the log collector, this source throws, and the manager's query fails.
                var failed = Assert.ThrowsAny<System.Exception>(() => Query("PerformanceMonitor", "Nope"));
                Assert.Contains("E4125-15", failed.ToString());
            }
            finally
            {
                MIManager.Instance.UnRegister(source);
            }
        }

        [Fact]
        public void TheDurationOfABlockOfEventsIsSharedByTheEvents()
        {
            var monitor = new PerformanceMonitor();
            monitor.ReportEvent(new PerformanceData { EventKey = "block", Count = 4, Duration = 2 });
            Assert.Equal(0.5, monitor.GetStatus("block").AverageDuration);
        }
    }
}
