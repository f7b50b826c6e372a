/*
 * Collects keys whose catalog state has changed and writes them to an ICatalog as one batch. Add
 * keeps at most one object per key ID. Apply first sends every insert and delete, then commits
 * once. Only after that does it tell each queued key to finish its state change, and then it
 * empties the queue.
 */
using System.Collections.Generic;
using Common;
using Security.Diagnostics;
using Security.Interfaces;

namespace Security.KeyStores
{
    internal class CatalogUpdateQueue
    {
        public CatalogUpdateQueue()
        {
            _objects = new SortedList<byte[], KeyObject>(new Common.ByteArrayComparer());
        }

        protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(KeyStoreUpdateQueueTraceFlag));

        [System.Diagnostics.Conditional("DEBUG")]
        protected void Trace(string message)
        {
            if (this.Verbose)
            {
                Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", this.GetType().Name, message).Submit();
            }
        }

        private readonly SortedList<byte[], KeyObject> _objects;    // <keyid, [KeyObject]>

        public void Add(KeyObject seo)
        {
            // Assignment through the indexer means that queuing the same ID twice keeps only the
            // latest object.
            _objects[seo.KeyID] = seo;
        }

        public void Apply(ICatalog catalog)
        {
            // for each in queue, send to catalog for update
            foreach (KeyObject oseo in _objects.Values)
            {
                if (oseo.PersistState is KeyStores.States.KeyInsertIntoCatalog)
                {
                    catalog.Update(oseo);
                }
                else if (oseo.PersistState is KeyStores.States.KeyDeleteFromCatalog)
                {
                    catalog.Delete(oseo.KeyID);
                }
            }
            // Commit comes before the completion pass, so if it throws, no key changes state and
            // the queue keeps its entries.
            catalog.Commit();

            foreach (KeyObject oseo in _objects.Values)
            {
                oseo.CatalogCompleted();
            }

            _objects.Clear();
        }
    }
}
