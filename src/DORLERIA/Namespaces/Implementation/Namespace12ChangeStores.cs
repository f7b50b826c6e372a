/*
 * Keeps one binding per store key; each binding owns a lazily created store and the synchronizers
 * attached to it by path. GetStoreBinding finds or creates a binding under a lock on the
 * dictionary. Handling a ConnectStoreEvent then creates a synchronizer for the event's path when
 * the binding has none there, records it and starts its collection. Connection runs only while the
 * state accepts attributes, and an Initial namespace moves to Loading first; any other state
 * reports the event as unhandled. Exceptions during connection are queued as an ErrorEvent, not
 * thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces.Implementation;
using DORLERIA.Synchronizers;


namespace DORLERIA.Namespaces.Implementation
    {
    public abstract class Namespace12ChangeStores
        : Namespace11Synchronizers, INamespaceChangeSetStores
        {
        /// <summary>
        /// Keys are the store Location for stores added directly, or the interchange location plus
        /// anchor for interchange stores; every access locks this dictionary.
        /// </summary>
        private readonly Dictionary<string, ChangeSetStoreBinding> _stores;

        public Namespace12ChangeStores()
            {
            _stores = new Dictionary<string, ChangeSetStoreBinding>();

            AddHandler(
                (ConnectStoreEvent e) => ProcessConnectStore(e));
            }

        /// <summary>
        /// Only registers the binding under the store's Location and attaches no synchronizer; if
        /// that Location is already bound, the existing binding and its store are kept.
        /// </summary>
        public void AddChangeSetStore(IChangeSetStore store)
            {
            GetStoreBinding(
                store);
            }

        /// <summary>
        /// True only when the key is bound and a synchronizer exists at the path's ToPath form; an
        /// unknown key gives false.
        /// </summary>
        protected bool IsStoreSynchronized(string key, IEnumerable<string> path)
            {
            lock (_stores)
                {
                if (_stores.TryGetValue(
                    key,
                    out var binding))
                    {
                    return
                        binding.Synchronizers.ContainsKey(path.ToPath());
                    }

                return false;
                }
            }

        private void ProcessConnectStore(ConnectStoreEvent e)
            {
            if (State is IAcceptAttributes)
                {
                // Moving Initial to Loading on the first connection keeps later waiters parked
                // until the root collection loads.
                if (State is Initial)
                    {
                    SetState(new Loading());
                    }

                ConnectStoreSynchronous(e);
                }
            else
                {
                ReportUnhandledEvent(e);
                }
            }

        private void ConnectStoreSynchronous(ConnectStoreEvent e)
            {
            ValidateEventProcessing(true);

            try
                {
                var binding = GetStoreBinding(
                    e.Store);

                // WARNING: do not handle exceptions within this scope,
                // the outer scope uses them as an indication of failed 
                // process.

                if (!binding.Synchronizers.TryGetValue(e.Path.ToPath(), out var sy))
                    {
                    // Runs only when no synchronizer is recorded for this path, so a repeated
                    // event for the same store and path does nothing.
                    sy = CreateSynchronizer(e.Path, e.Store, e.Interchange, e.Name);

                    binding.Synchronizers.Add(e.Path.ToPath(), sy);


                        Trace(ShowSynchronization, "M3584-25: binding " + binding.Store.Location.Quote() +
                            " synchronizer " + (e.Path.ToPath().Any() ? e.Path.ToPath().Quote() : "root") + " starting ...");

                    // The synchronizer is recorded before its collection starts, so a second event
                    // for the path finds it instead of creating another.
                    sy.Collection.Start();
                    }
                }
            catch (Exception exd)
                {
                QueueEvent(new ErrorEvent(exd));
                }
            }


        /// <summary>
        /// The lock covers only lookup and insert; ReportChangeSetStoreCreated runs outside it and
        /// only for the call that created the binding. For an existing key the factory is ignored.
        /// </summary>
        protected ChangeSetStoreBinding GetStoreBinding(string key, Func<IChangeSetStore> factory)
            {
            var created = false;

            ChangeSetStoreBinding output;

            lock (_stores)
                {
                if (!_stores.TryGetValue(key, out output))
                    {

                    output = new ChangeSetStoreBinding(factory);

                        Trace(ShowSynchronization, "M3584-24: binding " + output.Store.Location.Quote() + " created.");

                    _stores.Add(key, output);

                    created = true;
                    }
                }

            if (created)
                {
                ReportChangeSetStoreCreated(output.Store);
                }

            return output;
            }


        /// <summary>
        /// The key is the store's Location, so stores with the same Location share one binding.
        /// </summary>
        protected ChangeSetStoreBinding GetStoreBinding(IChangeSetStore store)
            {
            string key = store.Location;

            return GetStoreBinding(
                key,
                () => store);
            }

        private void ReportChangeSetStoreCreated(IChangeSetStore store)
            {
            }


        protected class ChangeSetStoreBinding
            {
            private readonly Lazy<IChangeSetStore> _store;
            private readonly Dictionary<string, ISynchronizer> _dictsys;

            /// <summary>
            /// Keyed by the ToPath form of a path, for example the empty path for the root; callers
            /// lock nothing here.
            /// </summary>
            public Dictionary<string, ISynchronizer> Synchronizers => _dictsys;

            public IChangeSetStore Store => _store.Value;


            public ChangeSetStoreBinding(
                Func<IChangeSetStore> factory)
                {
                // Lazy defers the factory until Store is first read, and with this constructor
                // runs it at most once even across threads.
                _store = new Lazy<IChangeSetStore>(factory);
                _dictsys = new Dictionary<string, ISynchronizer>();
                }
            }
        }
    }
