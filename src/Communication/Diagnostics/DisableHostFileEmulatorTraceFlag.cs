/*
 * Declares an empty marker class for the host file emulator trace flag.
 */
namespace Communication.Diagnostics {
	public class DisableHostFileEmulatorTraceFlag {
	}
}
