/*
 * Ends the manager layer chain with an abstract class that adds no members.
 */
namespace Communication.Server.HTTP.Implementation.Manager
{
	public abstract class WebSessionManager0Z : WebSessionManager07Conversions { }
}
