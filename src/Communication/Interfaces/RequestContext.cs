/*
 * Pairs an HttpContextBase with untyped route data.
 */
using System.Web;

namespace Communication.Interfaces {
	public class RequestContext {
		public HttpContextBase HttpContext { get; set; }
		public object RouteData { get; set; }
	}
}
