/*
 * Status record derived from MIPDU carrying program name, flags, process id, start time, version
 * and package.
 */
using System;
using MIF.Abstract;

namespace MIF.Data
{
    public class MIStatus : MIPDU
    {
        public string ProgramName;       
        public MIStatusFlags Flags;
        public int ProcessID;
        public DateTime StartTime;
        public string ProgramVersion;
        public string ProgramPackage;
        
    }
}
