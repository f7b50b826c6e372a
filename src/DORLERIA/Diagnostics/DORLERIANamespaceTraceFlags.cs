/*
 * Empty marker classes naming namespace trace switches. The verbose, setup and notifications flags
 * derive from the namespace base flag, while the trust monitor and contact tracking flags stand
 * alone outside that group.
 */
using Common;
using DORLERIA.Diagnostics;

namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Namespace flags grouped under DORLERIANamespaceTraceFlag.
    /// </summary>
    public class DORLERIANamespaceTraceFlag { }
    public class DORLERIANamespaceVerboseTraceFlag : DORLERIANamespaceTraceFlag { }
    public class DORLERIANamespaceSetupTraceFlag : DORLERIANamespaceTraceFlag { }
    public class DORLERIANamespaceNotificationsTraceFlag : DORLERIANamespaceTraceFlag { }

    public class DORLERIATrustMonitorTraceFlag { }

    public class DORLERIAContactTrackingTraceFlag { }

}
