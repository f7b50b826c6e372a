/*
 * Counts inserted and completed change sets and raises the matching public events, after first
 * passing each change set to the OnChangeSet hooks.
 */
using System.Threading;
using Common;
using DORLERIA.Changes;
using DORLERIA.Content;

namespace DORLERIA.Namespaces.Implementation
{
    public abstract class Namespace03ChangeSets : Namespace02RepositoryTransfer
    {
        public override long InsertedCount => this._insertcount;
        public override long CompletedCount => this._completecount;

        private long _insertcount;
        private long _completecount;

        public event NamespaceEventHandler Inserted;
        public event NamespaceEventHandler Completed;

        /// <summary>
        /// The event carries the change set returned by OnChangeSetInserted, not the one passed in;
        /// the counter is incremented only after the handlers return.
        /// </summary>
        protected override void TriggerInserted(ChangeSet output)
        {
            // validate the output ...
            output = OnChangeSetInserted(output);
            this.Inserted?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Inserted, output));
            Interlocked.Increment(ref this._insertcount);
        }

        protected override void TriggerCompleted(ChangeSet output)
        {
            OnChangeSetCompleted(output);
            this.Completed?.Invoke(this, new NamespaceEventArgs(NamespaceEventCode.Completed, output));
            Interlocked.Increment(ref this._completecount);
        }
    }
}
