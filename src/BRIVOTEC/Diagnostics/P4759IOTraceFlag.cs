/*
 * Declares empty marker classes; the three CubeMif flags derive from CubeMifTraceFlag, and the
 * others derive from no base class.
 */
namespace BRIVOTEC.Diagnostics
{
    public class P4759IOTraceFlag
    {
    }

    public class CubeMifTraceFlag
    {
    }

    public class CubeMifServiceEventsTraceFlag : CubeMifTraceFlag
    {
    }

    public class CubeMifServiceStateTraceFlag : CubeMifTraceFlag
    {
    }


    public class CubeMifClientEventsTraceFlags : CubeMifTraceFlag
    {
    }

    public class BRIVOTECDatabaseSQLTraceFlag
    {
    }
}
