/*
 * Empty marker classes naming lock trace switches; the entry, handle, verbose, DLM and events
 * flags all derive from DORLERIALockTraceFlag.
 */
using Common;

namespace DORLERIA.Diagnostics
{
    public class DORLERIALockTraceFlag { }
    public class DORLERIALockEntryTraceFlag : DORLERIALockTraceFlag { }
    public class DORLERIALockHandleTraceFlag : DORLERIALockTraceFlag { }
    public class DORLERIALockVerboseTraceFlag : DORLERIALockTraceFlag { }
    public class DORLERIALockDLMTraceFlag : DORLERIALockTraceFlag { }
    public class DORLERIALockEventsTraceFlag : DORLERIALockTraceFlag { }

}
