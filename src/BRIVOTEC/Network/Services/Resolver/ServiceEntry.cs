/*
 * Holds one service address with the adapters that reach it, each adapter with its own expiry. The
 * service's ExpirationTime is the latest of those expiries. AddAdapter reports whether an adapter
 * was new or its expiry changed. GetAdapterEntries returns a state-filtered list. Both methods
 * work under a lock on the adapter map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Services.Resolver
{
	internal class ServiceEntry
	{
		Dictionary<NetworkAddress, ServiceAdapterEntry> _adapters;

		public NetworkAddress ServiceAddress { get; }
		public IEnumerable<NetworkAddress> AdapterAddresses => _adapters.Keys;
		public DateTime ExpirationTime { get; private set; }

		public ServiceEntry(NetworkAddress address)
		{
			ServiceAddress = address ?? throw new ArgumentNullException(nameof(address));
			_adapters = new Dictionary<NetworkAddress, ServiceAdapterEntry>();
		}

		public Boolean AddAdapter(NetworkAddress address, DateTime expires)
		{
			Boolean changed = false;

			lock (_adapters)
			{
				if (!_adapters.TryGetValue(address, out var entry))
				{
					entry = new ServiceAdapterEntry(address);
					_adapters.Add(address, entry);

					changed = true;
				}

				// An existing adapter counts as changed only if SetExpirationTime reports a
				// different expiry.
				changed |= entry.SetExpirationTime(expires);

				if (changed)
				{
					// The maximum is recomputed only on a change; for example, expiries t1 < t2
					// give t2.
					ExpirationTime = _adapters.Values.Max(e => e.ExpirationTime);
				}
			}

			return changed;
		}

		public IEnumerable<ServiceAdapterEntry> GetAdapterEntries(ServiceAdapterState filter)
		{
			lock (_adapters)
			{
				// The list is built inside the lock, so callers iterate over a copy and not the
				// live map.
				return _adapters.Values.Where(e => e.State == filter).ToList();
			}
		}
	}
}
