/*
 * Ends the server class chain, adding nothing to HttpServer07Security; its protected constructor
 * lets only subclasses build it.
 */
namespace Communication.Server.HTTP.Implementation.Server
{
    public abstract class HttpServer0Z : HttpServer07Security
    {
        protected HttpServer0Z()
        {
        }
    }
}
