/*
 * Holds an HTTP request's method, addresses and virtual path as strings.
 */
namespace Communication.Interfaces.HTTP {
	public class HttpContextInformation {
		public string   HttpMethod;
		public string   LocalAddress;
		public string   RemoteAddress;
		public string   VirtualPath;
	}
}
