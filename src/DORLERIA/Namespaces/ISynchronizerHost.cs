using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
    /// <summary>The namespace that runs synchronizers; they report to it through its event queue.</summary>
    public interface ISynchronizerHost
    {
        /// <summary>Tells the host that a synchronizer is stopping.</summary>
        void ReportSynchronizerStopping(ISynchronizer argument);
        /// <summary>Queues an event to the host's state machine.</summary>
        void QueueEvent(SynchronizerHostEvent e);
    }
}
