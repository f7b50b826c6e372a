using System;
using System.Collections.Generic;
using System.Linq;

using Communication.Interfaces;

namespace Communication.Server.HTTP.Implementation.Server
{
	/// <summary>
	/// Keeps the handler mappings: a request goes to the handler whose prefix is the longest one
	/// its path starts with.
	/// </summary>
	public abstract class HttpServer03Routing : HttpServer02Listener
	{
		private readonly object _routelock = new object();
		private List<RoutingEntry> _routes = new List<RoutingEntry>();

		protected HttpServer03Routing()
		{
			AddHandler<AddHandlerMappingEvent>(ProcessAddHandlerMapping);
			AddHandler<GetHandlerMappingsEvent>(ProcessGetHandlerMappings);
		}

		/// <summary>
		/// Adds (or replaces) the mapping of a prefix; the prefix is kept rooted ("/x").
		/// </summary>
		protected void ProcessAddHandlerMapping(AddHandlerMappingEvent e)
		{
			try
			{
				if(e.Handler == null) throw new ArgumentNullException("routehandler", "E4992-16: HTTP handler mapping requires a handler.");

				var prefix = NormalizePrefix(e.Path);
				lock(_routelock)
				{
					var routes = _routes.Where(r => r.Prefix != prefix).ToList();
					routes.Add(new RoutingEntry(prefix, e.Handler));
					_routes = routes.OrderByDescending(r => r.Prefix.Length).ToList();
				}
				Trace(Verbose, "M4992-17: handler [" + e.Handler + "] mapped at " + prefix + ".");
				e.Complete();
			}
			catch(Exception ex)
			{
				e.Complete(ex);
			}
		}

		private void ProcessGetHandlerMappings(GetHandlerMappingsEvent e)
		{
			e.Results = GetRoutingEntries().Select(r => new HttpHandlerMapping { Path = r.Prefix, HandlerType = r.RouteHandler.GetType() }).ToArray();
			e.Complete();
		}

		/// <summary>
		/// The mappings, longest prefix first.
		/// </summary>
		protected IEnumerable<RoutingEntry> GetRoutingEntries()
		{
			lock(_routelock) return _routes.ToArray();
		}

		/// <summary>
		/// The mapping that serves <paramref name="path"/>, or null.
		/// </summary>
		internal object FindRouteHandler(string path, out string prefix)
		{
			path = string.IsNullOrEmpty(path) ? "/" : path;
			foreach(var route in GetRoutingEntries())
			{
				if(IsUnder(path, route.Prefix))
				{
					prefix = route.Prefix;
					return route.RouteHandler;
				}
			}
			prefix = null;
			return null;
		}

		private static bool IsUnder(string path, string prefix)
		{
			if(prefix == "/") return true;
			if(!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
			// "/api" serves "/api" and "/api/x", not "/apix".
			return path.Length == prefix.Length || prefix.EndsWith("/") || path[prefix.Length] == '/';
		}

		private static string NormalizePrefix(string path)
		{
			path = (path ?? "").Trim();
			if(!path.StartsWith("/")) path = "/" + path;
			return path;
		}
	}
}
