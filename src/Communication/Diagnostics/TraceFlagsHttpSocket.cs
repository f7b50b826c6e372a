/*
 * Declares empty WebSocket protocol trace flag classes; the verbose, state, events, IO and low IO
 * flags all derive from WebSocketProtocolTraceFlag.
 */
namespace Communication.Diagnostics {
	public class WebSocketProtocolTraceFlag {
	}

	public class WebSocketProtocolVerboseTraceFlag : WebSocketProtocolTraceFlag {
	}

	public class WebSocketProtocolStateTraceFlag : WebSocketProtocolTraceFlag {
	}

	public class WebSocketProtocolEventsTraceFlag : WebSocketProtocolTraceFlag {
	}

	public class WebSocketProtocolIOTraceFlag : WebSocketProtocolTraceFlag {
	}

	public class WebSocketProtocolLowIOTraceFlag : WebSocketProtocolTraceFlag {
	}
}
