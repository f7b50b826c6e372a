using System.Linq;
using Common;
using MIF;
using MIF.Logging;
using MIF.Logging.Data;
using Xunit;

namespace Security.Tests.MIF
{
    public class MILogCollectorTests
    {
        private static MIResult Query(params string[] path)
        {
            var task = MIManager.Instance.Query(new MIQuery(path));
            Assert.True(task.Wait(10000));
            return task.Result.Results.Single();
        }

        [Fact]
        public void TheLogCollectorServesWarningsNewestFirstAndRefusesUnknownCollections()
        {
            var collector = new MILogCollector();
            try
            {
                Log.CreateWarning().WithHeader("mif-test warning 1").Submit();
                Log.CreateInformation().WithHeader("mif-test information").Submit();
                Log.CreateWarning().WithHeader("mif-test warning 2").Submit();

                var headers = Query("LogCollector", "Warnings").RecordSets.Single().Items
                    .Cast<LogMessageMI>().Select(m => m.Header).Where(h => h.StartsWith("mif-test"));
                Assert.Equal(new[] { "mif-test warning 2", "mif-test warning 1" }, headers);

                Assert.Contains("E4125-15", Query("LogCollector", "Nope").ErrorMessage);
            }
            finally
            {
                collector.Dispose();
            }
        }
    }
}
