/*
 * Declares empty DAV trace flag classes rooted at DAVHandlerTraceFlag; the property content flag
 * sits under the property flag, so a check for the property flag also matches it.
 */
namespace Communication.Diagnostics {
	public class DAVHandlerTraceFlag {
	}

	public class DAVPropertyTraceFlag : DAVHandlerTraceFlag {
	}

	public class DAVNamespaceChangeTraceFlag : DAVHandlerTraceFlag {
	}

	public class DAVIOTraceFlag : DAVHandlerTraceFlag {
	}

	public class DAVPropertyContentTraceFlag : DAVPropertyTraceFlag {
	}

	public class DAVCallTraceFlag : DAVHandlerTraceFlag {
	}

	public class DAVWarningsTraceFlag : DAVHandlerTraceFlag {
	}
}
