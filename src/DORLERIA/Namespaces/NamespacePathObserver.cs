/*
 * Collects changes for one observed path between notifications and delivers them to Handler as one
 * change set. Queue writes each change into a private RootNamespace that is created on demand
 * under _lockobj. Trigger reads the accumulated set, raises NotifyChange and drops the buffer, so
 * the next Queue starts a new batch.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using System.Collections.Generic;

namespace DORLERIA.Namespaces
{
    class NamespacePathObserver
    {
        private RootNamespace _changes;

        public string[] Path { get; private set; }

        public event NamespaceEventHandler Handler;

        public bool IsEmpty => Handler == null;

        private object _lockobj = new object();

        public NamespacePathObserver(string[] path)
        {
            Path = path;
        }

        /// <summary>
        /// Returns true only for the first change since the last Trigger, so the caller schedules
        /// this observer once per batch.
        /// </summary>
        public bool Queue(Change c)
        {
            bool isempty;
            lock (_lockobj)
            {
                isempty = _changes == null;
                if (isempty)
                {
                    _changes = new RootNamespace();
                }
                _changes.Write(ChangeSetFactory.CreateChangeSet().WithElement(c), null);
            }
            return isempty;
        }

        public void Trigger()
        {
            if (Handler != null && _changes != null)
            {
                // The handler runs while the lock is held, so Queue calls wait until the batch is
                // delivered and the buffer is cleared.
                lock (_lockobj)
                {
                    var cset = _changes.Read(null);
                    Handler(this, new NamespaceEventArgs(NamespaceEventCode.NotifyChange, cset));
                    _changes = null;
                }
            }
        }
    }
}
