/*
 * Empty marker classes naming namespace trace switches. The state, events, content IO, stream
 * transfer, change set, retention policy, notifications and warnings flags derive from
 * NamespaceTraceFlag, while the security-warnings disable flag stands alone outside that group.
 */
namespace DORLERIA.Diagnostics
{
    public class NamespaceTraceFlag { }
    public class NamespaceStateTraceFlag : NamespaceTraceFlag { }
    public class NamespaceEventsTraceFlag : NamespaceTraceFlag { }
    public class NamespaceContentIOTraceFlag : NamespaceTraceFlag { }
    public class NamespaceStreamTransferTraceFlag : NamespaceTraceFlag { }
    public class NamespaceChangeSetTraceFlag : NamespaceTraceFlag { }
    public class NamespaceRetentionPolicyTraceFlag : NamespaceTraceFlag { }
    public class NamespaceNotificationsTraceFlag : NamespaceTraceFlag { }
    public class NamespaceWarningsTraceFlag : NamespaceTraceFlag { }

    public class DisableNamespaceSecurityWarningsTraceFlag {}

}
