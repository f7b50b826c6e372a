/*
 * Empty marker classes naming inventory trace switches; the event, state and verbose flags derive
 * from the inventory base flag.
 */
using Common;

namespace DORLERIA.Diagnostics
{
    public class DORLERIAInventoryTraceFlag { }
    public class DORLERIAInventoryEventTraceFlag : DORLERIAInventoryTraceFlag { }
    public class DORLERIAInventoryStateTraceFlag : DORLERIAInventoryTraceFlag { }
    public class DORLERIAInventoryVerboseTraceFlag : DORLERIAInventoryTraceFlag { }
}
