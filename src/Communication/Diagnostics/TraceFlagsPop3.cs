/*
 * Declares empty POP3 trace flags; both client flags derive from Pop3CommandTraceFlag.
 */
namespace Communication.Diagnostics {
	public class Pop3CommandTraceFlag {
	}

	public class Pop3ClientCommandTraceFlag : Pop3CommandTraceFlag {
	}

	public class Pop3ClientEventsTraceFlag : Pop3CommandTraceFlag {
	}
}
