using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Synchronizers;
using Xunit;

namespace Security.Tests.DORLERIA
{
    public class SynchronizerTests
    {
        private class Namespace : ISynchronizerHost, INamespaceIO, ISynchronizerCollection
        {
            public void ReportSynchronizerStopping(ISynchronizer argument) { }
            public bool Terminated;
            public void QueueEvent(SynchronizerHostEvent e) => Terminated |= e is SynchronizerTerminatedEvent;
            public ChangeSet Read(ReadOptions query = null) => null;
            public ChangeSet Write(ChangeSet cset, WriteOptions options = null) => cset;
            public ISynchronizerHost Host => this;
            public string[] Path => new string[0];
            public IEnumerable<ISynchronizer> Synchronizers => new ISynchronizer[0];
            public void Add(ISynchronizer sy) { }
            public void Start() { }
            public void Stop() { }
            public void Validate() { }
            public void Push(ChangeSet cset) { }
        }

        /// <summary>A store that is unreachable for its first fetch and every publish, and empty.</summary>
        private class Store : IChangeSetStore
        {
            public int Fetches;
            public string Location => "test";
            public event EventHandler Notify;
            public void Changed() => Notify?.Invoke(this, EventArgs.Empty);
            public IEnumerable<ChangeSet> Fetch(ref object pointer)
            {
                if (Interlocked.Increment(ref Fetches) == 1) throw new IOException("unreachable");
                return new ChangeSet[0];
            }
            public void Publish(ChangeSet cset, object parameters) => throw new IOException("unreachable");
        }

        [Fact]
        public void PullingGoesOnAfterAFetchFailed()
        {
            var store = new Store();
            var sy = new ControlledSynchronizer(new Namespace(), store, null, null);
            sy.Start();
            Assert.True(SpinWait.SpinUntil(() => store.Fetches == 1, 10000));

            Assert.True(SpinWait.SpinUntil(() => { store.Changed(); Thread.Sleep(50); return store.Fetches > 1; }, 10000));
        }

        [Fact]
        public void StoppingEndsAlsoWhenTheLastChangeIsNotPublished()
        {
            var ns = new Namespace();
            var sy = new ControlledSynchronizer(ns, new Store(), null, null);
            sy.Start();
            Assert.True(SpinWait.SpinUntil(() => sy.IsLoaded, 10000));

            var cset = ChangeSetFactory.CreateChangeSet();
            cset.AllowAggregate = true;
            sy.Push(cset);
            sy.Stop();
            Assert.True(SpinWait.SpinUntil(() => ns.Terminated, 10000));
        }
    }
}
