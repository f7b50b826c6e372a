using System.Collections.Generic;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces.Implementation;
using DORLERIA.Streams;
using DORLERIA.Synchronizers;

namespace DORLERIA.Namespaces.Implementation
    {
    /// <summary>
    /// Binds interchange content found in inserted attributes to change-set stores and
    /// synchronizers.
    /// </summary>
    public abstract class Namespace13Interchange
        : Namespace12ChangeStores
        {
        public Namespace13Interchange()
            {
            }

        /// <remarks>
        /// E6087-01: We move the queueing of the attribute insert event to the first available place, which is this method, or ProcessAbstractState.
        /// Previously we queued it at each transition to 'content'ABSTRACT. The event should always happen first anyway so this seems not problematioc.
        /// The problem however is that the event happens later if it is queued in the abstract state and not in the loading state.
        /// </remarks>
        protected override void OnAttributeInsert(NamespaceEventArgs e)
            {
            Trace(ShowAttributes, "R3584-04: attribute " + e.Change.Name.Quote() + " insert in state [" + State + "] ...");

            // The insert event is queued before the base call, so it is processed ahead of
            // anything the base queues.
            QueueEvent(new AttributeInsertEvent(e));

            base.OnAttributeInsert(e); // E5214-01; Currently all namespaces implement this method but due to diverse interface specification.
            }

        protected override void OnApplyAttributeInsert(AttributeInsertEvent e)
            {
            base.OnApplyAttributeInsert(e);

            if (e.Change.Content is IInterchange interchange) // E6067-01
                {
                InstallInterchange(e.Args.Path, e.Args.Name, interchange);
                }
            }

        /// <remarks>
        /// E7576-01: This method is defined for the sycnhronization namespace. Caller progation 
        /// to a model namespace, e.g to an app, device or client is done in caller side methods
        /// which trigger the event in the opposite direction, as per normal namespace group pattern.
        /// </remarks>
        private void InstallInterchange(IEnumerable<string> path, AttributeName aname, IInterchange interchange)
            {
            // The key is the location plus the encoded anchor, so one interchange with different
            // anchors gets separate stores.
            string key = interchange.Location + ":anchor:" + interchange.Anchor.ToBase32();

            var binding = GetStoreBinding(key, () => CreateChangeSetStore(interchange));
            
            // The connect is skipped if this path is already synchronized; ConnectStoreSynchronous
            // checks again, since several events can be queued before the first one runs.
            if (binding.Synchronizers.ContainsKey(
                    path.ToPath()) == false)
                {
                QueueEvent(new ConnectStoreEvent(
                    binding.Store, path, interchange, aname));
                }
            }
        }
    }
