using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("Security.Tests.SOLDATRA.TestFramework", "Security.Tests")]

namespace Security.Tests.SOLDATRA
{
    /// <summary>
    /// xunit's own framework, which first points the engine's installer at the native library's
    /// stand-in: the installer looks for the library once a process, so whichever test opens the
    /// first connection finds it.
    /// </summary>
    public class TestFramework : XunitTestFramework
    {
        public TestFramework(IMessageSink sink) : base(sink) => LibraryDistribution.Initialize();
    }
}
