
/*
 * Synchronizer trace markers; the state and events flags derive from the base flag.
 */
namespace DORLERIA.Diagnostics
{
    public class SynchronizerTraceFlag { }
    public class SynchronizerStateTraceFlag : SynchronizerTraceFlag { }
    public class SynchronizerEventsTraceFlag : SynchronizerTraceFlag { }

}
