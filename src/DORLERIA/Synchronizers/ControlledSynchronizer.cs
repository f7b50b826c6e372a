/*
 * Concrete synchronizer that takes its collection, store, interchange and binding name from the
 * constructor and owns its own TimerScheduler. Its display name is the binding name's PathName, or
 * else the collection path and store location in the form "path@[location]".
 */
using System;
using Common;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;

namespace DORLERIA.Synchronizers
{
    internal class ControlledSynchronizer : Synchronizer03Namespace
    {
        public override ISynchronizerCollection Collection { get; }

        public override IChangeSetStore           Store { get; }

        public override string                     Name { get; }

        public sealed override AttributeName BindingName { get; }

        public sealed override IInterchange  Interchange { get; }

        public override object Repository => Store;

        protected override TimerScheduler Scheduler { get; }

        public ControlledSynchronizer(ISynchronizerCollection c, IChangeSetStore store, IInterchange interchange, AttributeName name)
        {
            Scheduler = new TimerScheduler();

                  // Collection and store must be non-null; interchange and name may be null.
                  Collection =   c ?? throw new ArgumentNullException();
                       Store =       store ?? throw new ArgumentNullException();
                 Interchange = interchange;
                 BindingName =              name;

                        Name = (name?.PathName) ?? ($"{c.Path.ToPath()}@[{store.Location}]");
        }

        protected override void OnLoaded()
        {
            // The loaded event is queued on the collection's host before the base class handles
            // OnLoaded.
            Collection.Host.QueueEvent(new SynchronizerLoadedEvent(this));

            base.OnLoaded();
        }
    }
}
