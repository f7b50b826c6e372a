/*
 * Result type with no fields; an instance carries only its type.
 */
namespace Applications.Chat.Data
{
	public class UILogResult
	{
	}
}
