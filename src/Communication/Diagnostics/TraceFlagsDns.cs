/*
 * Declares empty DNS trace flag classes, each deriving from the abstract DnsTraceFlag.
 */
namespace Communication.Diagnostics {
	public abstract class DnsTraceFlag {
	}

	public class DnsManagerTraceFlag : DnsTraceFlag {
	}

	public class DnsSourceTraceFlag : DnsTraceFlag {
	}

	public class DnsResolverTraceFlag : DnsTraceFlag {
	}

	public class DnsResolverIOTraceFlag : DnsTraceFlag {
	}
}
