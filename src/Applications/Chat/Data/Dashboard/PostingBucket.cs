/*
 * Internal DashboardBucket subtype with no fields, visible only in its assembly.
 */
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data.Dashboard
{
	internal class PostingBucket : DashboardBucket
	{
	}
}
