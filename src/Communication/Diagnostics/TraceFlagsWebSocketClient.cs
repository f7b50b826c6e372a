/*
 * Declares four unrelated empty classes: a web request factory disable flag and three WebSocket
 * client trace flags.
 */
namespace Communication.Diagnostics {
	public class WebRequestFactoryDisableFlag {
	}

	public class WebSocketClientIOTraceFlag {
	}

	public class WebSocketClientLowIOTraceFlag {
	}

	public class WebSocketClientSetupTraceFlag {
	}

}
