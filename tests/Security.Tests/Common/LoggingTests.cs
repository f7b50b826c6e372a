using System;
using System.IO;
using System.Linq;
using Common;
using Common.Logging;

using Xunit;

namespace Security.Tests.Common
{
    public class LoggingTests
    {
        [Fact]
        public void AMessageReachesTheFollowersAtAndAboveTheMinimumSeverityOnly()
        {
            var capture = new CaptureFollower();
            using (var context = new LogContext(true, null) { MinimumSeverity = LogSeverity.warning })
            {
                context.AddFollower(capture);
                Log.Debug("M0001-01: below");
                Log.Warning("M0001-02: at {0}", "minimum");
                Log.CreateError().WithHeader("M0001-03: above").Submit();
            }
            Assert.Equal(new[] { "M0001-02: at minimum", "M0001-03: above" }, capture.Read().Select(m => m.Header));
        }

        [Fact]
        public void ANestedContextPassesMessagesOnToItsParentUnlessExclusive()
        {
            var outer = new CaptureFollower();
            var inner = new CaptureFollower();
            using (var parent = new LogContext(true, null))
            {
                parent.AddFollower(outer);
                using (var shared = new LogContext(false, "job-1"))
                {
                    shared.AddFollower(inner);
                    Log.Information("M0002-01: shared");
                }
                using (new LogContext(true, null))
                {
                    Log.Information("M0002-02: exclusive");
                }
                Assert.Same(parent, LogContext.Current);
            }
            Assert.Equal(new[] { "M0002-01: shared" }, outer.Read().Select(m => m.Header));
            Assert.Equal(new object[] { "job-1" }, inner.Read().Single().Context);
        }

        [Fact]
        public void SeveritiesKeepTheOrderOfTheConsoleBandsAndAliasesShareAValue()
        {
            var bands = new[]
            {
                LogSeverity.debug, LogSeverity.network, LogSeverity.forward, LogSeverity.restraint,
                LogSeverity.detail, LogSeverity.action, LogSeverity.diversion, LogSeverity.audit,
                LogSeverity.observation, LogSeverity.error, LogSeverity.fatal,
            };
            Assert.Equal(bands.OrderBy(s => s).ToArray(), bands);
            Assert.Equal(LogSeverity.warning, LogSeverity.Warning);
            Assert.Equal(LogSeverity.information, LogSeverity.INFO);
            Assert.True(LogSeverity.warning >= LogSeverity.observation && LogSeverity.warning < LogSeverity.error);
        }

        [Fact]
        public void TheBuilderFormatsTheHeaderOnlyWithArgumentsAndSkipsEmptyData()
        {
            var m = Log.CreateDebug().WithHeader("{0} of {1}", 1, 2).WithData(null, " ", "x", new byte[] { 7 }, 42).Commit();
            Assert.Equal("1 of 2", m.Header);
            Assert.Equal(new object[] { "x", new byte[] { 7 }, "[42]" }, m.Body.Select(c => c.Content));
            Assert.Equal("{literal}", Log.CreateDebug().WithHeader("{literal}").Commit().Header);
        }

        [Fact]
        public void ExceptionDataStartsWithTheSummaryAndHoldsTheFullText()
        {
            Exception error;
            try
            {
                throw new InvalidOperationException("E0003-01: broken");
            }
            catch (Exception e)
            {
                error = e;
            }
            var text = (string)Log.CreateError().WithHeader("h").WithExceptionData(error).Commit().Body.Single().Content;
            Assert.StartsWith(error.ToSummaryString(), text);
            Assert.Contains(error.StackTrace, text);
        }

        [Fact]
        public void AMessageWithoutAHeaderIsRefused()
        {
            Assert.Contains("E2065-02", Assert.Throws<ArgumentException>(() => Log.CreateWarning().WithData("x").Submit()).Message);
            Assert.Throws<ArgumentException>(() => Log.CreateWarning().WithHeader(" ").Commit());
        }

        [Fact]
        public void TheConsoleFollowerPrintsTheBodyOnlyInExtendedFormat()
        {
            var output = new StringWriter();
            var saved = Console.Out;
            Console.SetOut(output);
            try
            {
                var follower = new ConsoleLogFollower { Format = LogPrinterFormat.extended };
                follower.Submit(Log.CreateWarning().WithHeader("W0005-01: extended").WithData("line1\nline2").Commit(), new LogMessageSubmitOptions());
                follower.Format = LogPrinterFormat.minimal;
                follower.Submit(Log.CreateWarning().WithHeader("W0005-02: minimal").WithData("hidden").Commit(), new LogMessageSubmitOptions());
            }
            finally
            {
                Console.SetOut(saved);
            }
            var text = output.ToString();
            Assert.Contains("W0005-01: extended" + Environment.NewLine, text);
            Assert.Contains("line1" + Environment.NewLine + "line2" + Environment.NewLine, text);
            Assert.Contains("W0005-02: minimal", text);
            Assert.DoesNotContain("hidden", text);
        }

        [Fact]
        public void TheBinaryFormatRefusesAMessageWithoutApplication()
        {
            var message = new ArchivedLogMessage { Header = "M0006-01: no application" };
            var error = Assert.Throws<ApplicationException>(() => new LogMessageBinarySerializer().SerializeToStream(new MemoryStream(), new[] { message }));
            Assert.Contains("E4284-04", error.Message);
        }

        [Fact]
        public void UniqueTimesNeverRepeat()
        {
            var times = Enumerable.Range(0, 1000).Select(_ => UniqueTimeSource.GetUniqueTime()).ToList();
            Assert.True(times.Zip(times.Skip(1), (a, b) => a < b).All(x => x));
        }

        private class OneByteStream : MemoryStream
        {
            public OneByteStream(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        }

        [Fact]
        public void BinaryContentReadsBackWholeFromAStreamThatDeliversFewBytesAtATime()
        {
            var message = new ArchivedLogMessage
            {
                Header = "M0008-01: binary",
                Application = "test",
                Body = new ILogMessageContent[] { new ArchivedLogContent { ContentType = "bin", Content = new byte[] { 1, 2, 3, 4 } } }
            };
            var stream = new MemoryStream();
            new LogMessageBinarySerializer().SerializeToStream(stream, new[] { message });

            var read = new LogMessageBinarySerializer().DeserializeFromStream(new OneByteStream(stream.ToArray())).Single();

            Assert.Equal("M0008-01: binary", read.Header);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, read.Body.Single().Content);
        }
    }
}
