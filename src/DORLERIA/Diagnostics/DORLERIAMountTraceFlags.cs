/*
 * Two unrelated empty marker classes naming mount trace switches.
 */
using Common;
using DORLERIA.Diagnostics;

namespace DORLERIA.Diagnostics
{
    public class DORLERIAMountVerboseTraceFlag { }
    public class DORLERIAMountManagerEventsTraceFlag { }

}
