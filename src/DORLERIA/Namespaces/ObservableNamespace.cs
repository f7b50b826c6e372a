/*
 * Adds change listeners to RootNamespace. Each listener registers against a path in _observers,
 * which matches writes at exactly that path, or in _treeobservers, which matches writes anywhere
 * along a path. All handlers on one path in one tree share a NamespacePathObserver, which is also
 * the handle for removal. TriggerNotifications queues each write's output on the matching
 * observers under _lockobj. Each observer with new changes then fires once per call.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace DORLERIA.Namespaces
{
    public class ObservableNamespace : RootNamespace
    {
        class ObserverTree : Common.Tree<NamespacePathObserver>
        {

        }

        private object _lockobj = new object();

        private ObserverTree _observers = new ObserverTree();

        private ObserverTree _treeobservers = new ObserverTree();

        public ObservableNamespace() : base()
        {

        }

        public object AddNotificationListener(string[] path, NotifyOptions options, NamespaceEventHandler handler)
        {
            lock (_lockobj)
            {
                // Null options means an exact-path listener; registering again at the same path
                // and tree adds the handler to the existing observer.
                options = options ?? new NotifyOptions();
                var ot = options.IncludeChildren ? _treeobservers : _observers;
                
                NamespacePathObserver observer = ot.Get(path);
                if (observer == null)
                {
                    observer = new NamespacePathObserver(path);
                    ot.Set(path, observer);
                }

                observer.Handler += handler;

                return observer;
            }
        }

        public void RemoveNotificationListener(object handle, NamespaceEventHandler handler)
        {
            // The handle must be the object AddNotificationListener returned; any other type
            // throws InvalidCastException on this cast.
            NamespacePathObserver observer = (NamespacePathObserver)handle;

            lock (_lockobj)
            {
                // The path tree is searched first, then the subtree tree.
                var ot = _observers;
                var o = ot.Get(observer.Path);
                // The same path can hold different observers in both trees, so the reference
                // comparison picks the tree that actually holds this one.
                if (o != observer)
                {
                    ot = _treeobservers;
                    o = ot.Get(observer.Path);
                }

                if (o == observer)
                {
                    observer.Handler -= handler;

                    // An observer without handlers leaves its tree, so it is no longer referenced.
                    if (observer.IsEmpty)
                    {
                        ot.Remove(observer.Path);
                    }
                }
            }
        }

        /// <summary>
        /// Queues each write's output on the path observer at its path and on every subtree
        /// observer along its path. Observers are
        /// triggered after the lock is released, so handlers run outside it.
        /// </summary>
        internal override void TriggerNotifications(WriteContext root)
        {
            HashSet<NamespacePathObserver> triggerlist = new HashSet<NamespacePathObserver>();

            lock (_lockobj)
            {
                foreach (var note in root.Notifications)
                {
                    var write = note.Write;
                    var path = write.Path;
                    // pathcount is used below to find how many levels to climb from the write to
                    // each subtree observer's ancestor.
                    int pathcount = path.Count();

                    Common.Log.Trace("[TriggerNotifications] {0}", path.CombineNames());

                    var pathobserver = _observers.Get(path.ToArray());
                    if (pathobserver != null && write.OutputChange != null)
                    {
                        // Only an observer's first queued change since its last trigger adds it,
                        // and the HashSet also drops repeats.
                        if (pathobserver.Queue(write.OutputChange))
                        {
                            triggerlist.Add(pathobserver);
                        }
                    }

                    _treeobservers.ForAllAlong(path, (depth, observer) =>
                    {
                        // A subtree observer gets the output of the ancestor write pathcount -
                        // depth levels above this write, not the deep write itself.
                        WriteContext a = write.GetAncestor(pathcount - depth);
                        if (a.OutputChange != null)
                        {
                            if (observer.Queue(a.OutputChange))
                            {
                                triggerlist.Add(observer);
                            }
                        }
                    }, 0);
                }
            }

            // Observers fire after the lock is released.
            foreach (var observer in triggerlist)
            {
                observer.Trigger();
            }
        }
    }
}
