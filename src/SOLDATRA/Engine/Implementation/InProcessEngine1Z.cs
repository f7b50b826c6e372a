/*
 * Turns the installation check into a blocking call. It queues a CheckInstallationEvent, waits
 * through WaitAndValidate for the handler to complete it, and returns the status.
 */
using Common;
using SOLDATRA.Interop;
using SOLDATRA.Op;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class InProcessEngine1Z : InProcessEngine15Installation
    {
        public LibraryStatus CheckInstallation()
        {
            return this.QueueEvent(new CheckInstallationEvent()).WaitAndValidate().Status;
        }
    }
}
