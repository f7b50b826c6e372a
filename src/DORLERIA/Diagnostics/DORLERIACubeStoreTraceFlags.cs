/*
 * Empty marker classes naming cube store trace switches. All of them derive from
 * CubeStoreTraceFlag, forming one group; the persist flag derives from the verbose flag, one level
 * deeper.
 */
namespace DORLERIA.Diagnostics
{
    public class CubeStoreTraceFlag { }
    public class CubeStoreSummaryTraceFlag : CubeStoreTraceFlag { }
    public class CubeStoreVerboseTraceFlag : CubeStoreTraceFlag { }

    public class CubeStorePersistTraceFlag : CubeStoreVerboseTraceFlag { }

    public class CubeStoreStateTraceFlag : CubeStoreTraceFlag { }
    public class CubeStoreEventsTraceFlag : CubeStoreTraceFlag { }
    public class CubeStoreChangeSetTraceFlag : CubeStoreTraceFlag { }
    public class CubeStoreAttachmentTraceFlag : CubeStoreTraceFlag { }
    public class CubeStoreWarningTraceFlag : CubeStoreTraceFlag { }


}
