/*
 * Declares empty web session trace flag classes; the events, state, verbose, item, life cycle,
 * authentication, IO and database flags each derive from WebSessionTraceFlag.
 */
namespace Communication.Diagnostics {
	public class WebSessionTraceFlag {
	}

	public class WebSessionEventsTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionStateTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionVerboseTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionItemTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionLifeCycleTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionAuthenticationTraceFlag : WebSessionTraceFlag {
	}

	public class WebSessionIOTraceFlag : WebSessionTraceFlag {
	}

    public class WebSessionDatabaseTraceFlag : WebSessionTraceFlag {
    }
}
