/*
 * Declares empty HTTP server trace flag classes. Most derive from the abstract
 * HttpServerTraceFlag, but the data, IO and state flags and the two response flags derive from
 * nothing, so a check against the base type does not match those five.
 */
namespace Communication.Diagnostics {

		public abstract class HttpServerTraceFlag {
		}

		public class HttpServerVerboseTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerSummaryTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerWarningsTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerHeadersTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerContextTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerCertificatesTraceFlag : HttpServerTraceFlag {
	}

		public class HttpServerDataTraceFlag {
	}

		public class HttpServerIOTraceFlag {
	}

		public class HttpServerStateTraceFlag {
	}

		public class HttpServerEventsTraceFlag : HttpServerTraceFlag {
	}

		public class HttpContextEventsTraceFlag : HttpServerTraceFlag {
	}

		public class HttpContextStateTraceFlag : HttpServerTraceFlag {
	}

		public class HttpResponseEventsTraceFlag {
	}

		public class HttpResponseStateTraceFlag {
	}

}
