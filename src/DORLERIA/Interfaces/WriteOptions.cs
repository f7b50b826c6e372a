using System;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Options provided when a change set is ready to be committed.
    /// </summary>
    public class WriteOptions
    {
        /// <summary>
        /// Execute the deleting instruction consistently, failing on unkown old change items.
        /// </summary>
        public bool IgnoreIneffectiveDeletes { get; set; }

        /// <summary>
        /// The change-set's change time should not be set by uploading the new change set.
        /// </summary>
        public bool ForceChangeSetChangeTime { get; set; }

        /// <summary>
        /// Do not upload the changeset, but write the tree into the agent repository at the end of
        /// the published snapshot. Asynchronous wrt the Change-Set update.
        /// </summary>
        public bool NoTransfer { get; set; }

        /// <summary>
        /// Transfer context (ignored by some namespaces).
        /// </summary>
        public object TransferContext { get; set; }

        /// <summary>
        /// Wait until the transfer is done (ignored by some namespaces).
        /// </summary>
        public bool AsyncTransfer { get; set; }

        /// <summary>
        /// Called when the elements of the change-set have been added.
        /// </summary>
        public Action OnElementsAdded { get; set; }

        /// <summary>
        /// Unlike OnElementsAdded, runs once the transfer part of the write is done.
        /// </summary>
        public Action OnTransferCompleted { get; set; }

        /// <summary>
        /// Untyped; namespaces interpret it as they need.
        /// </summary>
        public object Origin { get; set; }

    }
}
