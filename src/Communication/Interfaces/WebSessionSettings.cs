/*
 * Two mutable static timeouts, both 300.0 by default; a change affects every reader in the
 * process.
 */
namespace Communication.Interfaces {
	public static class WebSessionSettings {
		public static double DefaultSessionTimeout = 300.0;
		public static double ItemRefreshTimeout    = 300.0;
	}
}
