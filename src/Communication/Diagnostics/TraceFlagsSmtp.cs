/*
 * Declares empty SMTP client trace flag classes; the warnings, verbose, MIME content, IO, API,
 * state, events and credentials flags each derive from SmtpClientTraceFlag.
 */
namespace Communication.Diagnostics {
	public class SmtpClientTraceFlag {
	}

	public class SmtpClientWarningsTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientVerboseTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientMimeContentTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientIOTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientAPITraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientStateTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientEventsTraceFlag : SmtpClientTraceFlag {
	}

	public class SmtpClientCredentialsTraceFlag : SmtpClientTraceFlag {
	}
}
