
/*
 * Declares marker classes for engine, planner, parser and compiler tracing. Engine flags form a
 * tree under EngineTraceFlag, which implements ITraceFlag, so every engine subclass is an
 * ITraceFlag. The adapter schema and message flags sit one level lower, under
 * EngineAdapterTraceFlag. The query plan, parser listing and SQL parsing flags implement
 * ITraceFlag directly. The installer and debug build flags implement nothing, so they fail an
 * ITraceFlag test.
 */
namespace SOLDATRA.Diagnostics
{
    /// <summary>
    /// Root of the engine flags; a test for this type matches every engine flag declared here.
    /// </summary>
    public class EngineTraceFlag : ITraceFlag
    {
        public EngineTraceFlag() { }
    }

    /// <summary>
    /// A test for EngineAdapterTraceFlag also matches the schema and message flags beneath it.
    /// </summary>
    public class EngineAdapterTraceFlag : EngineTraceFlag
    {
        public EngineAdapterTraceFlag() : base() { }
    }

    public class EngineAdapterSchemaTraceFlag : EngineAdapterTraceFlag
    {
        public EngineAdapterSchemaTraceFlag() : base() { }
    }

    public class EngineAdapterMessageTraceFlag : EngineAdapterTraceFlag
    {
        public EngineAdapterMessageTraceFlag() : base() { }
    }

    public class EngineEventsTraceFlag : EngineTraceFlag
    {
        public EngineEventsTraceFlag() : base() { }
    }

    public class EngineStateTraceFlag : EngineTraceFlag
    {
        public EngineStateTraceFlag() : base() { }
    }

    public class EngineMessagesTraceFlag : EngineTraceFlag
    {
        public EngineMessagesTraceFlag() : base() { }
    }

    public class EngineVerboseTraceFlag : EngineTraceFlag
    {
        public EngineVerboseTraceFlag() : base() { }
    }

    public class EngineLocksTraceFlag : EngineTraceFlag
    {
        public EngineLocksTraceFlag() : base() { }
    }

    public class EngineTransactionTraceFlag : EngineTraceFlag
    {
        public EngineTransactionTraceFlag() : base() { }
    }

    public class EngineInstructionTraceFlag : EngineTraceFlag
    {
        public EngineInstructionTraceFlag() : base() { }
    }

    public class EngineLogSummaryTraceFlag : EngineTraceFlag
    {
        public EngineLogSummaryTraceFlag() : base() { }
    }

    public class EngineExecuteTraceFlag : EngineTraceFlag
    {
        public EngineExecuteTraceFlag() : base() { }
    }

    public class EngineHandlesTraceFlag : EngineTraceFlag
    {
        public EngineHandlesTraceFlag() : base() { }
    }

    public class EngineLogReaderTraceFlag : EngineTraceFlag
    {
        public EngineLogReaderTraceFlag() : base() { }
    }

    /// <summary>
    /// Implements ITraceFlag directly, so it is not an EngineTraceFlag.
    /// </summary>
    public class QueryPlanTraceFlag : ITraceFlag
    { 
        public QueryPlanTraceFlag() {}    
    }

    public class ParserListingTraceFlag : ITraceFlag
    {  
        public ParserListingTraceFlag() {}
    }

    /// <summary>
    /// Internal, so only code in this assembly can name it, unlike the public flags around it.
    /// </summary>
    internal class SQLParsingTraceFlag : ITraceFlag
    {        
        public SQLParsingTraceFlag() {}
    }

    /// <summary>
    /// Derives from object only, so it is neither an EngineTraceFlag nor an ITraceFlag.
    /// </summary>
    public class EngineInstallerTraceFlag
    {
        public EngineInstallerTraceFlag() {}
    }

    public class EngineDebugBuildTraceFlag
    {
        public EngineDebugBuildTraceFlag() {}
    }
}
