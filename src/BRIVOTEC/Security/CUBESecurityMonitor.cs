using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Common;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Handles monitoring
    /// </summary>
    public static class CUBESecurityMonitor
    {
        /// <summary>
        /// Always false, so Report never writes a log entry; the check below is where verbose
        /// output would be enabled.
        /// </summary>
        private static bool ShowVerbose => false;

        /// <summary>
        /// Reports a security event.
        /// </summary>
        /// <param name="argument">
        /// The object of the security event, for example, who logged in, which approval was updated, etc
        /// </param>
        /// <param name="context">[Optional]
        /// The account context for the event.  In some cases, this is different than the object.
        /// </param>
        /// <param name="code">
        /// The event code
        /// </param>
        public static void Report(Data.SecurityEventCode code, object argument, object context = null)
        {
			// Only the code, the argument's type name and the context are logged, never the
			// argument's value; null argument or context just drops that part.
			if (ShowVerbose)
				Log.Create(LogSeverity.network).WithHeader($"M4767-01: CUBE security {code.ToString().SQLIDQuote().PadRight(24)}" +
					$"{(argument != null ? $" object [{argument.GetType().Name}]" : "")}" +
					$"{(context != null ? $" from [{context}]" : "")}:").Submit();
		}
    }
}
