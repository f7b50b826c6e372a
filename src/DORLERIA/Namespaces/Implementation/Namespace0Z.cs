using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using Common;

using DORLERIA.Attributes;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Synchronizers;
using DORLERIA.Validation;


namespace DORLERIA.Namespaces.Implementation
    {
    public abstract class Namespace0Z
        : Namespace06RepositoryStatus,
          INamespace, INamespaceIO,
          INamespaceWithURI, INamespaceWithLabel,  INamespaceWithRepository,
          IRootNamespace, INamespaceEvents
        {
        public bool NoCopyToRepository { get; set; }

        /// <summary>
        /// E3582-01; Path: specified to be child of a manifest; not sure if it is anchored to it.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// E0962-01
        /// </summary>
        public virtual string URI => "dorleria:namespace:implementation:" + GetType().Name + ":" + LocalIndex;

        /// <summary>
        /// E8091-29: Admission. The namepsace is allowed to modify the change set from outside for 
        /// variety of reasons.
        /// </summary>
        /// <param name="cset"></param>
        public ChangeSet Write(ChangeSet cset, WriteOptions options = null)
            {
            // The override may replace the change set, so everything below works on whatever it
            // returns rather than the caller's instance.
            cset = OnBeforeWriteChangeSet(cset);

            ChangeSet output;

            // Without options the transfer runs synchronously.
            bool internalasync = options?.AsyncTransfer ?? false;

            using (var context = new WriteContextRoot(this, cset, options))
                {
                AddElements(context);

                // Raised after elements are added but before the transfer starts, so callers see
                // it even when the transfer continues asynchronously.
                options?.OnElementsAdded?.Invoke(); // E5092-04: As soon as complete before we go to async propagate forward.

                output = context.OutputChangeSet;

                TriggerInserted(output);

                TriggerNotifications(context);

                // The completion callback freezes the output and raises completion only once the
                // transfer finishes; with an async transfer that may be after this method has
                // returned an unfrozen change set.
                Transfer(context, internalasync,
                    (s, e) =>
                        {
                        output.Freeze();
                        TriggerCompleted(output);

                        // E8097-21
                        options?.OnTransferCompleted?.Invoke();
                        });
                }

            return output;
            }

        public ChangeSet Read(ReadOptions sarg = default(ReadOptions))
            {
            sarg = sarg ?? new ReadOptions();

            var output = new ChangeSet();
            output.Repository = Repository;
            output.ChangeTime = UniqueTimeSource.GetUniqueTime();

            var qcontext = new QueryContext(this, sarg);

            // A null descendant means the query resolved to no namespace, and the whole read
            // returns null rather than an empty change set.
            var descendant = GetDescendantNamespace(qcontext, 0); // E5924-01

            if (descendant == null) // E5924-01
                {
                return null;
                }

            // IncludeSelf reads the descendant's own element; otherwise only its children are read
            // into the output.
            if (sarg.IncludeSelf)
                {
                descendant.ReadElement(qcontext, null, null, 0, output);  // E5924-01.
                }
            else
                {
                descendant.ReadElements(qcontext, 0, output); // E5924-01.
                }

            // The result is frozen before it is returned, so callers cannot add to it.
            output.Freeze();

            return output;
            }

        void IRootNamespace.TriggerInserted(ChangeSet output) => TriggerInserted(output);

        void IRootNamespace.TriggerCompleted(ChangeSet output) => TriggerCompleted(output); 

        /// <summary>
        /// E9727-01: This is the first hook into the transform that can be performed before the change
        /// manifest is empty. Once we add elements the manifest gets added content along with its 
        /// query uri and other fields. We explicitly implement and separate from the AddElements(...)
        /// calls that other namespaces use in order to emphasize the transform write role of this 
        /// namespace archetype. It allows us to not confuse namespaces that are composites of other
        /// namespaces by accident because of missing insertion point semantics.
        /// </summary>
        void IRootNamespace.BeforeWriteChange(IWriteContext argument)
            {
            // The cast requires the argument to be a WriteContext; any other IWriteContext throws
            // InvalidCastException.
            var context = (WriteContext)argument;

            var current = context.OutputChange;

            // E7507-08: From attribute surface insert we would otherwise trigger observations in write context constructor.

            if (current.Kind == Template.attribute &&
                current.Disposition == ChangeDisposition.added)
                {
                TriggerAttributeInsert(context.Path, current);
                }
            else if (current.Kind == Template.delete &&
                FileNameValidator.IsValidAttributeName(current.Name))
                {
                TriggerAttributeDelete(context.Path, current);
                }

            if (current.Content is IDirectedStreamContent directed)
                {
                // A repository chosen earlier is kept; this namespace's repository is only a
                // default.
                if (directed.SelectedRepository == null && Repository != null)
                    {
                    directed.SetSelectedRepository(Repository);
                    }

                // The digest is computed before the transfer is scheduled.
                directed.CalculateDigest();

                context.ScheduleTransfer(directed);
                }
            else if (current.Content is IStreamContent)
                {
                throw new InvalidOperationException("E2320-06: [" + this +
                    "] unexpected stream content [" + current.Content + "], expected directed content.");
                }
            }

        /// <summary>
        /// The accessors are empty, so handlers are neither stored nor raised.
        /// </summary>
        public event NamespaceEventHandler ManifestChanged { add { } remove { } }

        public void SetID(string id)
            {
            Label = id;
            }

        protected override void Transfer(StreamContentTransfer transfer)
            {
            // Transfers go through the write context and its scheduled transfers instead of this
            // overload.
            throw new NotSupportedException();
            }

        protected virtual ChangeSet OnBeforeWriteChangeSet(ChangeSet cset) => cset;
        }
}
