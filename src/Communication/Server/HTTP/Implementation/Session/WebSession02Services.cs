/*
 * Answers service lookups, returning the session itself when the requested type fits it. Each
 * lookup counts as activity and queues at most one KeepAliveEvent per ten-second interval.
 */
using System;
namespace Communication.Server.HTTP.Implementation.Session
{
	public abstract class WebSession02Services : WebSession01State, IServiceProvider
	{
		private DateTime _lastkeepalive;

		public const Double KeepAliveInterval = 10;
		public override Object GetService (Type stype)
		{
			Object service = GetServiceOverride (stype);
			SendKeepAlive ();
			return service;
		}
		private void SendKeepAlive ()
		{
			DateTime now = DateTime.UtcNow;
			// The first lookup always queues a keep-alive because the field starts at DateTime's
			// minimum value.
			if (_lastkeepalive.AddSeconds (KeepAliveInterval) < now)
			{
				_lastkeepalive = now;
				QueueEvent (new KeepAliveEvent ());
			}
		}
		protected virtual Object GetServiceOverride (Type stype)
		{
			if (stype.IsAssignableFrom (GetType ()))
			{
				return this;
			}
			else
			{
				return null;
			}
		}
	}
}
