using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class ExceptionExtensionsTests
    {
        [Fact]
        public void PruneStripsSingleAggregatesAndInvocationWrappers()
        {
            var cause = new IOException("E1-01: disk.");
            var wrapped = new AggregateException(new TargetInvocationException(new AggregateException(cause)));
            Assert.Same(cause, wrapped.PruneToSignificant());

            var several = new AggregateException(cause, new InvalidOperationException("E1-02: other."));
            Assert.Equal(2, ((AggregateException)several.PruneToSignificant()).InnerExceptions.Count);
        }

        [Fact]
        public void SummaryListsTheChainOuterToInnerWithoutRepeats()
        {
            var x = new ApplicationException("E1-03: outer.", new Exception("E1-03: outer.", new IOException("E1-04: inner.")));
            Assert.Equal("E1-03: outer.\n ---> E1-04: inner.", x.ToSummaryString());
            Assert.Equal("E1-05: a.\n ---> E1-06: b.",
                new AggregateException(new Exception("E1-05: a."), new Exception("E1-06: b.")).ToSummaryString());
        }

        [Fact]
        public void SummaryParsedBackUnderTheLocalException()
        {
            var remote = new ApplicationException("E2-01: remote.", new IOException("E2-02: disk.")).ToSummaryString();
            var x = new ApplicationException("E2-03: local.").ParseSummaryErrorMessage(remote);
            Assert.IsType<ApplicationException>(x);
            Assert.Equal("E2-03: local.\n ---> E2-01: remote.\n ---> E2-02: disk.", x.ToSummaryString());

            // A type with a message constructor only keeps the whole summary as its message.
            var y = ExceptionExtensions.ParseSummaryErrorMessage(null, remote, typeof(System.Security.SecurityException));
            Assert.IsType<System.Security.SecurityException>(y);
            Assert.Null(ExceptionExtensions.ParseSummaryErrorMessage(null, null));
        }

        [Fact]
        public void CombineToOneGivesNullTheSingleErrorOrAnAggregate()
        {
            var a = new Exception("E2-04: a.");
            Assert.Null(new Exception[] { null }.CombineToOne());
            Assert.Same(a, new[] { a, null }.CombineToOne());
            Assert.Equal(2, Assert.IsType<AggregateException>(new[] { a, a }.CombineToOne()).InnerExceptions.Count);
        }

        [Fact]
        public void RethrownExceptionKeepsItsFirstStackTrace()
        {
            Exception caught = null;
            try
            {
                try { Fail(); }
                catch (Exception x) { throw x.PreserveStackTrace(); }
            }
            catch (Exception x) { caught = x; }
            Assert.Contains(nameof(Fail), caught.StackTrace);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Fail() => throw new InvalidOperationException("E1-07: failed.");
    }
}
