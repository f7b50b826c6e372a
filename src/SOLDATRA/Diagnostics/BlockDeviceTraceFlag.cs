
/*
 * Defines memberless marker classes, one per block device tracing category, all derived from the
 * abstract BlockDeviceTraceFlag. The setup and physical file flags derive from the callback flag
 * instead of the root. A type test against BlockDeviceCallbackTraceFlag therefore also matches
 * those two. None of these classes implements ITraceFlag.
 */
namespace SOLDATRA.Diagnostics
{
    /// <summary>
    /// Abstract and stateless, so flags can be told apart only by their runtime type.
    /// </summary>
    public abstract class BlockDeviceTraceFlag
    {
        protected BlockDeviceTraceFlag()
        {
        }
    }

    public class BlockDeviceVerboseTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceVerboseTraceFlag() : base()
        {        
        }
    }

    public class BlockDeviceIOTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceIOTraceFlag() : base()
        { 
        
        }
    }
    public class BlockDeviceLoadingTraceFlag : BlockDeviceTraceFlag
    { 
        public BlockDeviceLoadingTraceFlag() : base()
        {        
        }
    }
    public class BlockDeviceWritingTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceWritingTraceFlag() : base()
        {         
        }
    }
    public class BlockDeviceConsolidateTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceConsolidateTraceFlag() : base()
        {         
        }
    }
    public class BlockDeviceEventsTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceEventsTraceFlag() : base()
        {         
        }
    }
    public class BlockDeviceStateTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceStateTraceFlag() : base()
        {
        }
    }
    /// <summary>
    /// Concrete, and also the base of the setup and physical file flags below.
    /// </summary>
    public class BlockDeviceCallbackTraceFlag : BlockDeviceTraceFlag
    {
        public BlockDeviceCallbackTraceFlag() : base()
        {
        }
    }
    /// <summary>
    /// Counts as a callback flag wherever code tests for BlockDeviceCallbackTraceFlag.
    /// </summary>
    public class BlockDeviceSetupTraceFlag : BlockDeviceCallbackTraceFlag
    {
        public BlockDeviceSetupTraceFlag() : base()
        {         
        }
    }
    /// <summary>
    /// Like the setup flag, this sits under the callback flag and not directly under the root.
    /// </summary>
    public class BlockDevicePhysicalFileTraceFlag : BlockDeviceCallbackTraceFlag
    {
        public BlockDevicePhysicalFileTraceFlag() : base()
        {         
        }
    }
}
