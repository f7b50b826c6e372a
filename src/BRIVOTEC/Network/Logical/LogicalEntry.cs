/*
 * Holds the routing state for one destination address inside a NetworkRoutingTable. Routes are
 * kept in a LogicalRouteCollection. The best route is worked out lazily as the first stored route
 * whose adapter is local or is reported available by the table. Each accepted route change or
 * adapter change drops the cached best route and reports the entry back to the table. Route
 * changes also renew LastModified and push Expires 30 seconds ahead.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Security;
using Common;

namespace BRIVOTEC.Network.Logical
{
	internal class LogicalEntry : ILogicalDestination
	{
		/// <summary>
		/// Recomputed on the first read after each InvalidateBestRoute; null when no stored route
		/// has a usable adapter.
		/// </summary>
		public ILogicalRoute? BestRoute => _bestroute.Value;
		public NetworkAddress DestinationAddress { get; }
		public DateTime Expires { get; private set; }
		public bool IsAvailable => BestRoute != null;
		/// <summary>
		/// An entry expires only when it has no usable route and 30 seconds have passed since its
		/// last route change; while it has a route it never expires.
		/// </summary>
		public bool IsExpired => !IsAvailable && Expires < DateTime.UtcNow;
		public bool IsLocalLoopback => LocalAddress == DestinationAddress;
		public DateTime LastModified { get; private set; }
		public NetworkAddress? LocalAddress => Table.LocalAddress;
		/// <summary>
		/// -1 signals that no usable route exists.
		/// </summary>
		public int Metric => BestRoute?.Metric ?? -1;
		public LogicalRouteCollection Routes { get; }
		public IEnumerable<ILogicalRoute> AllRoutes => Routes.Routes;

		protected NetworkRoutingTable Table { get; }

		public LogicalEntry(NetworkRoutingTable table, NetworkAddress address)
		{
			Table = table ?? throw new ArgumentNullException();
			DestinationAddress = address ?? throw new ArgumentNullException();
			LastModified = TimestampFactory.GetNextTimestamp();
			Routes = new LogicalRouteCollection(this);
			Expires = LastModified.AddSeconds(30);
			// Must follow the Routes assignment so the lazy best route has a collection to search
			// when it is first read.
			InvalidateBestRoute();
		}

		// - New

		protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(NetworkMessageTraceFlag));
		protected bool ShowData => false;
		protected bool ShowRoutes => ClassTrace.IsTraceEnabled(typeof(NetworkRoutingTraceFlag));

		public override string ToString() => GetType().Name + "(" + LocalAddress?.ToString() + "," + DestinationAddress?.ToString() + ")";

		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition) Trace(true, Common.LogSeverity.debug, message, data);
		}

		protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
		{
			if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
		}

		public bool AddRoute(ILogicalRoute route)
		{
			bool result;
			// InsertRoute can refuse a route because of a duplicate key or its metric rules;
			// timestamps and the cached best route change only when a route was accepted.
			if (result = Routes.InsertRoute(route))
			{
				Trace(ShowRoutes, "R3966-05: R++++ (" + DestinationAddress?.ToString() + ", " + LocalAddress?.ToString() + ", " + route.Metric + ", " + route + ")");
				SetModified();
			}
			return result;
		}

		public bool RemoveRoute(ILogicalRoute route)
		{
			bool result;
			if (result = Routes.RemoveRoute(route.GetKey()))
			{
				Trace(ShowRoutes, "R3968-07: R---- (" + DestinationAddress?.ToString() + ") route [" + route + "] removed.");
				SetModified();
			}
			return result;
		}

		public bool SetAdapterStatus(NetworkAddress address, bool available)
		{
			bool result;
			if (available)
			{
				// AddAdapter only reports whether some stored route uses this adapter, so the best
				// route is recomputed and reported only when a route depends on it.
				if (result = Routes.AddAdapter(address)) Trace(ShowRoutes, "R3968-07: A++++ (" + DestinationAddress?.ToString() + ") adapter " + address?.ToString() + " added.");
			}
			else
			{
				if (result = Routes.RemoveAdapter(address)) Trace(ShowRoutes, "R3968-07: A---- (" + DestinationAddress?.ToString() + ") adapter " + address?.ToString() + " removed.");
			}
			// Adapter changes do not renew LastModified or Expires, unlike route changes.
			if (result)
			{
				InvalidateBestRoute();
				Report();
			}
			return result;
		}

		// - Implementation

		private void InvalidateBestRoute()
		{
			// Replacing the Lazy rather than resetting it drops the cached value; the default Lazy
			// constructor runs ValidateBestRoute at most once even under concurrent reads.
			_bestroute = new Lazy<ILogicalRoute?>(ValidateBestRoute);
		}

		private ILogicalRoute? ValidateBestRoute()
		{
			ILogicalRoute? result;
			result = Routes.GetRoute<ILogicalRoute>(IsRouteAvailable);
			return result;
		}

		private bool IsRouteAvailable(ILogicalRoute route)
		{
			bool result;
			// Routes that leave through this node's own address are always usable without asking
			// the table.
			if (route.AdapterAddress == LocalAddress)
			{
				result = true;
			}
			else
			{
				result = Table.IsAdapterAvailable(route.AdapterAddress);
			}
			return result;
		}

		private void SetModified()
		{
			LastModified = TimestampFactory.GetNextTimestamp();
			Expires = LastModified.AddSeconds(30);
			InvalidateBestRoute();
			// Report runs last, after invalidation, so anything the table reads from this entry
			// reflects the new timestamp and route set.
			Report();
		}

		private void Report()
		{
			Table.Report(this);
		}

		private Lazy<ILogicalRoute?> _bestroute;
	}
}
