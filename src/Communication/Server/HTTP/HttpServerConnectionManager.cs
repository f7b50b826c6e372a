/*
 * Keeps one shared client record per remote address, created on first lookup, so throttling state
 * is tracked per client rather than per connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Communication.Server.HTTP.Implementation;
using Common;

#pragma warning disable ACL0030 // Log-Level missing
#pragma warning disable ACL0019 // protected __StaticVariableInGenericClass_*

namespace Communication.Server.HTTP
{
	public static class HttpServerConnectionManager
	{
		private static object _lockobj = new object();
		private static Dictionary<string, HttpServerClientInfo> _clientmap = new Dictionary<string,HttpServerClientInfo>();

		[Conditional("DEBUG")]
		private static void Trace(string format, params object[] args)
		{
			Log.Trace("hscm: " + format, args);
		}

		public static IEnumerable<HttpServerClientInfo> Clients
		{
			get
			{
				lock (_lockobj)
				{
					return _clientmap.Values.ToList(); // clone for thread-safety
				}
			}
		}

		public static HttpServerClientInfo GetInfo(TcpClient client)
		{
			String key;

			EndPoint remote = client.Client.RemoteEndPoint;
			IPEndPoint rep = remote as IPEndPoint;
			if (rep != null)
			{
				// Only the address is used, not the port, so every connection from one host maps
				// to the same record.
				key = rep.Address.ToString();
			}
			else
			{
				key = remote.ToString(); // file system sockets
			}

			lock (_lockobj)
			{
				HttpServerClientInfo info;
				// Lookup and insertion happen under one lock, so concurrent first connections from
				// a host get the same record.
				if (!_clientmap.TryGetValue(key, out info))
				{
					_clientmap[key] = info = new HttpServerClientInfo(key);
				}
				return info;
			}
		}
	}
}
