/*
 * Marks a message as a call; the serializer writes it with kind 1.
 */
namespace Security.Serialization
{
	public class ServiceRequest : ServiceMessage
	{
	}
}
