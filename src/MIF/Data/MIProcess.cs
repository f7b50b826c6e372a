/*
 * Plain record holding a process's identity, user, memory and startup details; the command line is
 * marked hidden.
 */
using System;
using MIF.Data.Attributes;

namespace MIF.Data
{
    public class MIProcess
    {
        public int ProcessIdentifier;
        public string UserName;
        public string DomainName;
        public Int64 GCMemory;
        [MIColumnHidden]
        public string CommandLine;
        public string EntryAssembly;
        public string Implementation;
    }
}
