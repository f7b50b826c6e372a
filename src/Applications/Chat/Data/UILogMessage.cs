/*
 * A log line for the user interface: message text plus an integer severity.
 */
namespace Applications.Chat.Data
{
	public class UILogMessage
	{
		public string Message;

		public int Severity;
	}
}
