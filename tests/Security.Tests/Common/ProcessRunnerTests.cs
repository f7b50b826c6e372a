using System.IO;

using Common;
using Common.Exceptions;

using Xunit;

namespace Security.Tests.Common
{
    public class ProcessRunnerTests
    {
        [Fact]
        public void TheArchitectureComesFromUnameOnUnix()
        {
            if (!OperatingSystemDetector.IsUnix) return;
            Assert.Equal("linux/" + RunUname(), OperatingSystemDetector.SpecificPath);
        }

        [Fact]
        public void AProgramThatCannotStartThrowsAProcessRunnerException()
        {
            using (var runner = new RedirectingProcessRunner { FileName = "no-such-program-4711" })
            {
                Assert.Throws<ProcessRunnerException>(() => runner.Start());
            }
        }

        private static string RunUname()
        {
            using (var runner = new RedirectingProcessRunner { FileName = "uname", Arguments = "-m" })
            {
                runner.Start();
                var text = new StreamReader(runner.Output).ReadToEnd().Trim();
                runner.Wait();
                return text;
            }
        }
    }
}
