/*
 * Adds nothing to DashboardBucket; its type alone sets it apart.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
	public class MessageBucket : DashboardBucket
	{
	}
}
