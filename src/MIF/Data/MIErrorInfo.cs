/*
 * Error record tree filled by MIErrorConverter; InnerErrors stays null when there are none.
 */
using System.Collections.Generic;

namespace MIF.Data
{
    public class MIErrorInfo
    {
        public string Message;
        public string TypeName;
        public string StackTrace;
        public List<MIErrorInfo> InnerErrors; 
    }
}
