using System;
using System.Collections.Generic;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class DisposalContextTests
    {
        private class Item : IDisposable
        {
            private readonly List<string> _log;
            private readonly string _name;
            public Item(List<string> log, string name) { _log = log; _name = name; }
            public void Dispose()
            {
                _log.Add(_name);
                if (_name == "bad") throw new InvalidOperationException();
            }
        }

        [Fact]
        public void DisposesLastAddedFirstAndGoesOnAfterAnError()
        {
            var log = new List<string>();
            using (var dc = new DisposalContext())
            {
                Assert.Same(dc, DisposalContext.Current);
                dc.AddDisposal(new Item(log, "first"));
                dc.AddDisposal(new[] { new Item(log, "bad"), new Item(log, "last") });
                Assert.Empty(log);
            }
            Assert.Equal(new[] { "last", "bad", "first" }, log);
            Assert.False(DisposalContext.HasCurrent);
        }

        [Fact]
        public void AHeldContextLeavesTheCurrentOneAlone()
        {
            using (var outer = new DisposalContext())
            {
                var held = new DisposalContext(true);
                var forced = new DisposalContext(force: true);
                Assert.Same(outer, DisposalContext.Current);
                held.Dispose();
                forced.Dispose();
                Assert.Same(outer, DisposalContext.Current);
            }
        }
    }
}
