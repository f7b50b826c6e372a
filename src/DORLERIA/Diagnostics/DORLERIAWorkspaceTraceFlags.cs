/*
 * Empty marker classes naming workspace trace switches. All eight flags below the base, including
 * the collection entry events flag, derive from DORLERIAWorkspaceTraceFlag, so the base flag
 * covers the whole group.
 */
using DORLERIA.Diagnostics;

namespace DORLERIA.Diagnostics
{
    public class DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceVerboseTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceStateTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceEventsTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceIOTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceChangeNotifyTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceWarningsTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIAWorkspaceMountTraceFlag : DORLERIAWorkspaceTraceFlag { }
    public class DORLERIACollectionEntryEventsTraceFlag : DORLERIAWorkspaceTraceFlag { }

}
