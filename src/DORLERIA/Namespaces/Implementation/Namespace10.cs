/*
 * Declares the synchronizer layer of the namespace chain. Subclasses must report readiness, list
 * their synchronizer collections and resolve the collection for a path, creating it on request.
 * The explicit INamespaceWithSynchronizers method forwards to the protected abstract lookup, so
 * outside callers reach whatever a subclass supplies. The interchange store factories throw
 * NotSupportedException unless a subclass overrides them. ConnectStoreEvent packs a store, path,
 * interchange and attribute name into one queued request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces.Implementation;
using DORLERIA.Synchronizers;

namespace DORLERIA.Namespaces.Implementation
    {
    public abstract class Namespace10 
        : Namespace0Z, INamespaceWithSynchronizers
        {
        /// <summary>
        /// E5000-01: A namespace is considered ready once the data building all or part of it has been loaded.
        /// this flag is reported through <see cref="INamespace.IsReady"/>.
        /// </summary>
        public abstract bool IsReady { get; }

        public abstract IEnumerable<ISynchronizerCollection> Synchronizers { get; }
        
        /// <summary>
        /// The override in Namespace11Synchronizers returns null when no collection sits at the
        /// exact path and createif is false; a null path is treated as the root.
        /// </summary>
        protected abstract ISynchronizerCollection GetSynchronizerCollection(
            IEnumerable<string> path, // Enumerable.Empty<string>() for the root.
            bool createif);

        ISynchronizerCollection INamespaceWithSynchronizers.GetSynchronizerCollection(
            IEnumerable<string> path,
            bool createif)
            {
            return GetSynchronizerCollection(path, createif);
            }

        /// <summary>
        /// Default rejects interchange; only subclasses that override it can turn an interchange
        /// into stores.
        /// </summary>
        protected virtual IEnumerable<IChangeSetStore> CreateStoresFromInterchange(IInterchange interchange)
            {
            throw new NotSupportedException("Error E2029-01: namespace [" + this +
                "] does not support interchange.");
            }

        /// <summary>
        /// Namespace13Interchange passes this as the lazy factory of a store binding, so the throw
        /// surfaces only when the binding's Store is first read.
        /// </summary>
        protected virtual IChangeSetStore CreateChangeSetStore(IInterchange interchange)
            {
            throw new NotSupportedException("E3584-23: namespace [" + this +
                "] does not support interchange.");
            }

        /// <summary>
        /// Namespace11Synchronizers calls this when a collection with an empty path loads, and
        /// queues any exception as an ErrorEvent; Namespace14Readiness overrides it to reach Ready.
        /// </summary>
        protected virtual void OnRootSynchronizerCollectionLoaded()
            {
            }

        protected class ConnectStoreEvent
            : NamespaceEvent
            {
            public readonly IInterchange Interchange;
            public readonly AttributeName Name;
            public readonly IChangeSetStore Store;
            public readonly string[] Path;
            public ConnectStoreEvent(
                IChangeSetStore store, IEnumerable<string> path = default(IEnumerable<string>),
                IInterchange interchange = default(IInterchange), AttributeName name = default(AttributeName))
                {
                // A store is required; the exception carries no parameter name.
                Store = store ?? throw new ArgumentNullException();
                // Copying to an array fixes the path at construction; a null path becomes an empty
                // array, which means the root.
                Path = (path?.ToArray()) ?? new string[0];
                Interchange = interchange;
                Name = name;
                }

            public override string ToString()
                {
                return base.ToString() + "(" + this.Store + ")";
                }
            }
        }
    }
