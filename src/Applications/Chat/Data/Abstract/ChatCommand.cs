/*
 * Abstract base for chat commands; it holds only an originator tag string.
 */
namespace Applications.Chat.Data.Abstract
{
	public abstract class ChatCommand
	{
		public string OriginatorTag;
	}
}
