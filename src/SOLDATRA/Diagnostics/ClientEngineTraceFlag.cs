
/*
 * Declares four memberless marker classes for client and schema host tracing. Unlike the engine
 * flags, they derive from no shared base and implement no interface.
 */
namespace SOLDATRA.Diagnostics
{
    public class VdbClientCommandTraceFlag
    {
        public VdbClientCommandTraceFlag() {}
    }
    public class VdbClientVerboseTraceFlag
    {
        public VdbClientVerboseTraceFlag() {}
    }
    public class VdbClientPoolTraceFlag
    {
        public VdbClientPoolTraceFlag() {}
    }
    public class VdbSchemaHostTraceFlag
    { 
        public VdbSchemaHostTraceFlag() {}
    }
}
