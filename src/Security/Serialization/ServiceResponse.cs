/*
 * Marks a message as a reply; the serializer writes it with kind 2.
 */
namespace Security.Serialization
{
	public class ServiceResponse : ServiceMessage
	{
	}
}
