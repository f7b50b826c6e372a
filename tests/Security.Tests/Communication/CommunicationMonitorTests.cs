using System.Linq;

using Communication.Monitoring;

using Xunit;

namespace Security.Tests.Communication
{
    public class CommunicationMonitorTests
    {
        [Fact]
        public void StatusShowsWhichEndpointsFailed()
        {
            CommunicationMonitor.Report(CommunicationMonitorEventCode.ConnectionFailed, "WS", "ws://127.0.0.1:1/monitor-test", "a");
            CommunicationMonitor.Report(CommunicationMonitorEventCode.Success, "WS", "ws://127.0.0.1:2/monitor-test", "a");

            var status = CommunicationMonitor.Status.Where(s => s.Location.EndsWith("/monitor-test")).ToDictionary(s => s.Location, s => s.IsFailed);

            Assert.True(status["ws://127.0.0.1:1/monitor-test"]);
            Assert.False(status["ws://127.0.0.1:2/monitor-test"]);
        }
    }
}
