/*
 * Carries a session state string to the user interface.
 */
namespace Applications.Chat.Data
{
	public class UIStatusIndication
	{
		public string SessionState;
	}
}
