using System;
using System.Collections.Generic;
using System.Linq;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Synchronizers;


namespace DORLERIA.Namespaces.Implementation
    {
    /// <summary>
    /// Keeps synchronizer collections in a tree keyed by path and pushes committed changes to them;
    /// _unloading records synchronizers that were asked to stop and have not yet terminated.
    /// </summary>
    public abstract class Namespace11Synchronizers
        : Namespace10, ISynchronizerHost
        {
        readonly object _lockobj = new object();

        readonly Tree<ISynchronizerCollection> _synchronizertree;
        readonly HashSet<ISynchronizer> _unloading;

        public sealed override IEnumerable<ISynchronizerCollection> Synchronizers
            {
            get
                {
                // A snapshot is copied under the lock so callers can enumerate while the tree
                // changes.
                lock (_lockobj)
                    {
                    // The tree can change on other threads, so enumeration happens under the lock
                    // and a copied list is returned.
                    return _synchronizertree.All().ToList();
                    }
                }
            }

        public Namespace11Synchronizers()
            {
            _synchronizertree = new Tree<ISynchronizerCollection>();

            _unloading = new HashSet<ISynchronizer>();

            // These handlers run on the event loop; _unloading is used only there, as
            // ValidateEventProcessing checks elsewhere, so it has no lock.
            AddHandler<SynchronizerStartEvent>(ProcessSynchronizerStart);
            AddHandler<SynchronizerStopEvent>(ProcessSynchronizerStop);

            AddHandler<SynchronizerLoadedEvent>(ProcessSynchronizerLoaded);
            AddHandler<CollectionLoadedEvent>(ProcessCollectionLoaded);

            AddHandler<CollectionPushEvent>(ProcessCollectionPush);
            AddHandler<SynchronizerTerminatedEvent>(ProcessSynchronizerTerminated);
            }

        private void ProcessSynchronizerStart(SynchronizerStartEvent e)
            {
            e.SY.Start();
            }

        private void ProcessSynchronizerLoaded(SynchronizerLoadedEvent e)
            {
            // E6072-01: We have to wait until data has been obtained for the anchor, which we do now. On the actual transflection
            // we will wait until the validation process is complete before setting the list content, which includes the validator computations.

            e.SY.Collection.Validate();
            }

        private void ProcessCollectionLoaded(CollectionLoadedEvent e)
            {
            // Only the root collection, with an empty path, triggers the root-loaded hook; its
            // failures become error events instead of breaking the loop.
            if (e.C.Path.Length == 0)
                {
                try
                    {
                    OnRootSynchronizerCollectionLoaded();
                    }
                catch (Exception exd)
                    {
                    QueueEvent(new ErrorEvent(exd));
                    }
                }
            }

        private void ProcessCollectionPush(CollectionPushEvent e)
            {
            e.C.Push(e.CS);
            }

        private void ProcessSynchronizerStop(SynchronizerStopEvent e)
            {
            // Add returns false on a repeat request, so Stop is called at most once per
            // synchronizer.
            if (_unloading.Add(e.SY))
                {
                e.SY.Stop();
                }
            }

        private void ProcessSynchronizerTerminated(SynchronizerTerminatedEvent e)
            {
            if (_unloading.Remove(e.SY))
                {
                // Once the last pending synchronizer terminates, unload validation is queued.
                if (_unloading.Any() == false)
                    {
                    this.QueueEvent(new ValidateUnloadEvent());
                    }
                }
            }

        void ISynchronizerHost.ReportSynchronizerStopping(ISynchronizer argument)
            {
            // Must be called on the event-processing thread because _unloading is not locked.
            ValidateEventProcessing(true);

            if (_unloading.Add(argument))
                {
                argument.Stop();
                }
            }

        protected override void OnClose()
            {
            base.OnClose();

            ValidateEventProcessing(true);

            StopSynchronizers();
            }

        protected override bool OnCanUnload(List<string> reasons)
            {
            bool output = base.OnCanUnload(reasons);

            // The namespace cannot unload while any synchronizer is still stopping; the reason
            // lists them.
            if (_unloading.Any())
                {
                reasons.Add("Unloading(" + _unloading.ToSeparatorList() + ")");
                output = false;
                }

            return output;
            }

        /// <summary>
        /// E8508-05: Try to get the value of the synchronizer attached to a <paramref name="path"/>.
        /// if a synchronizer is not attached to the exact <paramref name="path"/> then null is 
        /// returned.
        /// </summary>
        protected ISynchronizerCollection TryGetCollection(IEnumerable<string> path)
            {
            lock (_lockobj)
                {
                return _synchronizertree.Get(path);
                }
            }

        /// <param name="createif">
        /// Create the collection if it does not exist.
        /// This parameter should only be turned on from certain authority states.
        /// </param>
        protected override ISynchronizerCollection GetSynchronizerCollection(
            IEnumerable<string> path, // Enumerable.Empty<string>() for the root.
            bool createif)
            {
            // A null path means the root.
            path = path ?? new string[0];

            ISynchronizerCollection output;

            lock (_lockobj)
                {
                output = _synchronizertree.Get(path);

                // Non-short-circuit & is fine because both operands are plain bools. Get and Set
                // happen under one lock, so two callers cannot both create a collection for the
                // same path.
                if (output == null & createif)
                    {
                    output = new SynchronizerCollection(this, path);
                    _synchronizertree.Set(path, output);
                    }
                }

            return output;
            }

        /// <summary>
        /// E8091-50: Provides the functionality of <see cref="SynchronizerCollection.Add(ISynchronizer)"/> 
        /// but also deals with syncrhonizer collection creation if 
        /// does not exist.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="store"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        protected ISynchronizer CreateSynchronizer(
            IEnumerable<string> path,
            IChangeSetStore store, IInterchange interchange, AttributeName name)
            {
            ISynchronizer output;

            // The collection is created if missing, so the new synchronizer always has a parent.
            ISynchronizerCollection collection = GetSynchronizerCollection(path, true);

            output = new ControlledSynchronizer(collection, store, interchange, name);
            collection.Add(output); // E8097-10

            return output;
            }

        /// <summary>
        /// E8081-30: Handles the output of the write events that modify the namespace.  
        /// This method is pure reactor only and as such no external activation is possible.  
        /// </summary>
        protected override void OnChangeSetCompleted(ChangeSet cset)
            {
            if (ShowChangeSet)
                {
                Log.CreateDebug()
                    .WithHeader("M2444-01: namespace [{0}] change {1} applying {2} change(s) ...",
                        this, cset.ID.To20String(), cset.TotalCount())
                    .WithData(cset.ToDebugString())
                    .WithData(cset.ToXml())
                    .Submit();
                }

            // The change set passes through the inserted hook before it is filtered and frozen.
            cset = base.OnChangeSetInserted(cset);

            ISynchronizerCollection collection;

            var filtration = new SynchronizerFiltration(this);

            // The filtration copies the set and also builds a change set for each collection
            // reached along the paths of the changes.
            cset = filtration.Copy(cset);
            cset = ValidateOutgoingChangeSet(cset);

            // Each collection's share is pushed through the event queue, so pushes run on the
            // event loop in order.
            foreach (var e in filtration.Changes)
                {
                collection = e.Key;

                QueueEvent(new CollectionPushEvent(collection, e.Value));
                }

            // The root collection, found through a null path, receives the whole frozen change
            // set.
            collection = TryGetCollection(null); // inbox

            if (collection != null)
                {
                QueueEvent(new CollectionPushEvent(collection, cset));
                }
            }


        protected override IEnumerable<object> QueryTransferDestinations(StreamContentTransfer transfer)
            {
            int count = 0;

            // The deepest path prefix that has a collection decides the destinations.
            ISynchronizerCollection ancestor;

            lock (_lockobj)
                {
                ancestor = _synchronizertree
                    .AllAlongPresent(transfer.Path)
                    .LastOrDefault();
                }

            if (ancestor != null)
                {
                foreach (var repo in ancestor
                    .Synchronizers.Select(e => e.Repository))
                    {
                    count++;
                    yield return repo;
                    }
                }

            // Only when that collection yields no repositories does the base destination list
            // apply.
            if (count == 0)
                {
                foreach (var repo in base.QueryTransferDestinations(transfer))
                    {
                    yield return repo;
                    }
                }
            }

        void ISynchronizerHost.QueueEvent(SynchronizerHostEvent e)
            {
            this.QueueEvent(e);
            }


        private void StopSynchronizers()
            {
            IEnumerable<ISynchronizerCollection> synlist;

            lock (_lockobj)
                {
                // The list is copied under the lock and Stop runs outside it, so synchronizer
                // callbacks cannot deadlock on _lockobj.
                synlist = _synchronizertree.All().ToList();
                }

            foreach (var sy in synlist)
                {
                sy.Stop();
                }
            }

        private ChangeSet ValidateOutgoingChangeSet(ChangeSet cset)
            {
            // E3032-01: We expect everything emanating from the closure event to be a composite
            // namespace so we freeze everything that goes out.

            return cset.Freeze();
            }

        class SynchronizerFiltration
            : ChangeFiltration
            {
            private readonly Namespace11Synchronizers _parent;
            private readonly Dictionary<ISynchronizerCollection, ChangeSet> _changes;

            public IDictionary<ISynchronizerCollection, ChangeSet> Changes => _changes;

            public SynchronizerFiltration(Namespace11Synchronizers parent)
                {
                _parent = parent;
                _changes = new Dictionary<ISynchronizerCollection, ChangeSet>();
                }

            /// <summary>
            /// For a change whose path has a collection, the collection's set gets all child
            /// elements, while the change that stays in the main set keeps only its interchange
            /// children.
            /// </summary>
            protected override bool TriggerFilterAfter(ChangeSetFilterArgs e)
                {
                // E0945-01;
                // We need to understand that not all of the change sets are
                // dispatched at once, all are dispatched individually, meaning
                // that each synchronizer will receive and run with its own change
                // sets. Along the road thought some of them may not receive any changes
                // and some of them may receive changes one or more times, meaning
                // that this is the dispatcher to the namespace, not the processor
                // of the namespace.  Sycnhronizer should keep state as far as the
                // current change set is concerned.

                var collection = _parent.TryGetCollection(e.Path);

                if (collection != null)
                    {
                    ChangeSet cset;

                    var change = e.Change;

                    // One header clone per collection, so repeated changes for the same collection
                    // build up a single change set.
                    if (!_changes.TryGetValue(collection, out cset))
                        {
                        cset = e.ChangeSet.CloneHeader();
                        _changes.Add(collection, cset);
                        }

                    e.Change = change.Clone(null);

                    foreach (var child in change.Elements)
                        {
                        if (ShouldIncludeChild(child))
                            {
                            cset.AddElement(child);
                            }

                        if (ShouldIncludeParent(child))
                            {
                            e.Change.AddElement(child);
                            }
                        }
                    }

                // Every change passes the filter; only its child elements are divided up.
                return true;
                }

            private bool ShouldIncludeParent(Change c)
                {
                return c.Content is IInterchange;
                }

            private bool ShouldIncludeChild(Change c)
                {
                return true;
                }
            }

        private class CollectionPushEvent
            : NamespaceEvent
            {
            public readonly ISynchronizerCollection C;
            public readonly ChangeSet CS;

            public CollectionPushEvent(ISynchronizerCollection c, ChangeSet cs)
                {
                C = c ?? throw new ArgumentNullException();
                CS = cs ?? throw new ArgumentNullException();
                }

            public override string ToString()
                {
                return base.ToString() + "(" +
                    CS.ID.To7String() + ")";
                }
            }
        }
    }
