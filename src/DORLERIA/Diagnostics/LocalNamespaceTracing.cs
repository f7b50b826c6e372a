/*
 * Three unrelated empty marker classes naming namespace I/O, events and warnings switches.
 */
namespace DORLERIA.Diagnostics
{
    public class DORLERIANamespaceIOTraceFlag { }
    public class DORLERIANamespaceEventsTraceFlag { }
    public class DORLERIANamespaceWarningsTraceFlag { }

}
