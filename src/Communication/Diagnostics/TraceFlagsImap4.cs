/*
 * Declares empty mail server trace flag classes, all deriving from MailServerTraceFlag: two for
 * server commands and events, and seven for session events, state, verbose output, warnings,
 * authentication, IO and raw data.
 */
namespace Communication.Diagnostics {
	public class MailServerTraceFlag {
	}

	public class MailServerCommandsTraceFlag : MailServerTraceFlag {
	}

	public class MailServerEventsTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionEventsTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionStateTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionVerboseTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionWarningsTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionAuthenticationTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionIOTraceFlag : MailServerTraceFlag {
	}

	public class MailSessionRawDataTraceFlag : MailServerTraceFlag {
	}
}
