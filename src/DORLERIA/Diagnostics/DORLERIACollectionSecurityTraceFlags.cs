/*
 * Two unrelated empty marker classes naming collection security trace switches.
 */
namespace DORLERIA.Diagnostics
{
    public class DORLERIACollectionSecurityTraceFlag { }
    public class DORLERIACollectionSecurityEventsTraceFlag { }

}
