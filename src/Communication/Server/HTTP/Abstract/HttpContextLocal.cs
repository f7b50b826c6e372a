/*
 * Abstract per-connection HTTP context that concrete connection classes implement. It exposes byte
 * counters, endpoints, an ID, start time and the owning server, and requires Close and
 * TriggerExecute. The fixed buffer limits and the mutable timing settings are static, so they are
 * shared by every connection.
 */
using System;
using System.Numerics;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Security.Principal;
using System.Security.Claims;
using Newtonsoft.Json;

namespace Communication.Server.HTTP.Abstract
{
	public abstract class HttpContextLocal : HttpContextBase
	{
		public const int BufferSize = 32768;
		public const int HeaderLineMaximumBytes = 4096;
		public const int OutputBufferMaximum = 65536;

		public abstract long BytesReceived { get; }
		public abstract long BytesSent { get; }
		public abstract EndPoint ClientIP { get; }
		public abstract int ID { get; }
		/// <summary>
		/// Because this member and TriggerExecute are internal and abstract, only classes in this
		/// assembly can override them, so only they can be concrete subclasses.
		/// </summary>
		abstract internal HttpServer S { get; }
		public abstract EndPoint ServerIP { get; }
		public abstract DateTime StartTime { get; }

		/// <summary>
		/// These static fields can be changed at runtime, and a change applies to every connection
		/// at once. The comments give the other timing values in seconds.
		/// </summary>
		public static double ConnectionIdleTimeoutShort = 20;
		public static double ConnectionIdleTimeoutLong = 3600; // 1 hour
		public static double DurationLimitDefault = 10; // 10 seconds
		public static bool DisabledConnectionIdleTimeout = true;

		public static double RequestReceiveTimeout = 30; // 30 seconds
		public static double ResponseSendTimeout = 30; // 30 seconds

		public static double RawSocketKeepAliveInterval = 60; // 60 seconds

		public abstract long InputBytes { get; }
		public abstract long OutputBytes { get; }
		public abstract void Close();
		abstract internal void TriggerExecute();
	}
}
