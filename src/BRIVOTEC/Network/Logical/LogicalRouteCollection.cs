/*
 * Stores the routes to one LogicalEntry's destination in a sorted list keyed by each route's
 * GetKey(), so every lookup walks routes in key order. InsertRoute filters routes by metric rules
 * before adding them, and all access takes a lock on the list. Callers receive snapshots or single
 * results rather than the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Logical
{
	internal class LogicalRouteCollection
	{
		public LogicalRouteCollection(LogicalEntry entry)
		{
			Entry = entry ?? throw new ArgumentNullException(nameof(entry));
			_routes = new SortedList<string, ILogicalRoute>();
		}

		// - Protected
		protected LogicalEntry Entry { get; }
		// - Public
		public NetworkAddress?				LocalAddress => Entry.LocalAddress;
		public IEnumerable<ILogicalRoute>	Routes => GetRoutes();

		public bool InsertRoute(ILogicalRoute route)
		{
			string key;
			bool result = false;

			if (ShouldHonourRoute(route))
			{
				key = route.GetKey();

				lock (_routes)
				{
					// A route whose key already exists is logged and refused; the stored route
					// stays in place.
					if (!_routes.TryGetValue(key, out var entry))
					{
						_routes.Add(key, route);
						result = true;
					}
					else
					{
						Common.Log.Restraint("R4027-11: route {0} already exists.", key);
					}
				}
			}
			return result;
		}

		public bool RemoveRoute(string key)
		{
			bool result;

			lock (_routes)
			{
				result = _routes.Remove(key);
			}
			return result;
		}

		/// <summary>
		/// Nothing is added here; the result is true when at least one stored route uses this
		/// adapter.
		/// </summary>
		public bool AddAdapter(NetworkAddress address)
		{
			bool result = false;

			lock (_routes)
			{
				foreach (var kv in _routes)
				{
					if (kv.Value.AdapterAddress == address)
					{
						result = true;
						break;
					}
				}
			}
			return result;
		}

		public bool RemoveAdapter(NetworkAddress address)
		{
			bool result = false;
			List<string>? remove = null;

			lock (_routes)
			{
				// - Search list for matching routes and store keys in a remove list.
				foreach (var kv in _routes)
				{
					// Keys are collected first and removed afterwards because removing from a
					// SortedList while enumerating it throws.
					if (kv.Value.AdapterAddress == address)
					{
						remove = remove ?? new List<string>();
						remove.Add(kv.Value.GetKey());
					}
				}
				// - Loop remove list and remove entries from the route table.
				if (remove != null)
				{
					foreach (var key in remove)
					{
						result |= _routes.Remove(key);
					}
				}
			}
			return result;
		}

		public T? GetRoute<T>(Func<T, bool>? condition = null)
		{
			condition = condition ?? ((c) => true);
			T? result;

			lock (_routes)
			{
				// Filters by type first, then by the condition; returns default(T) when nothing
				// matches, and with no condition returns the first route in key order.
				result = _routes.Values.OfType<T>().Where(condition).FirstOrDefault();
			}
			return result;
		}

		// - Private

		private IEnumerable<ILogicalRoute> GetRoutes()
		{
			lock (_routes)
			{
				// Copies to a list so callers can enumerate after the lock is released.
				return _routes.Values.ToList();
			}
		}

		private int GetMinimumMetric()
		{
			lock (_routes)
			{
				// Takes the metric of the first route in key order; int.MaxValue when the
				// collection is empty.
				return _routes.Values.FirstOrDefault()?.Metric ?? int.MaxValue;
			}
		}

		private bool ShouldHonourRoute(ILogicalRoute route)
		{
			bool result = true;

			// For a loopback destination, and for routes through the local adapter, only a metric
			// of 0 or below is accepted.
			if (Entry.IsLocalLoopback && 0 < route.Metric) result = false;
			else if (route.AdapterAddress == LocalAddress && 0 < route.Metric) result = false;
			else if (route.AdapterAddress == LocalAddress && 0 < route.Metric) result = false;
			else
			{
				int min = GetMinimumMetric();
				// Otherwise a new route must have a lower metric than that first route. With it at
				// 3, metric 2 passes (3 < 3 is false) and metric 3 is refused (3 < 4). A first
				// route at metric 0 blocks all others, and an empty collection accepts any.
				if (min == 0) result = false;
				else if (min < 1 + route.Metric) result = false;
			}
			return result;
		}

		private readonly SortedList<string, ILogicalRoute> _routes;
	}
}
