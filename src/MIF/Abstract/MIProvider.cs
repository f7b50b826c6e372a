/*
 * Answers a status request for a provider: each call builds a new MIStatus flagged as Provider,
 * with the current process id and the program name held by the MIManager singleton.
 */
using MIF.Data;
using static Common.ObjectDebugFormatter;

namespace MIF.Abstract
{
    public abstract class MIProvider : MISourceBase
    {
        public MIStatus Status(MIStatus argument)
        {
            MIStatus rsp = CreateStatusResponse();
            return rsp;
        }

        private MIStatus CreateStatusResponse()
        {
            MIStatus rsp = new MIStatus();
            rsp.Flags = MIStatusFlags.Provider;
            rsp.ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id;
            rsp.ProgramName = MIManager.Instance.ProgramName;
            return rsp;
        }
    }
}
