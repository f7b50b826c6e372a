/*
 * Keeps one LogicalEntry per destination address for a local node, plus the set of adapter
 * addresses currently marked available. GetEntry creates entries on demand, readers get snapshot
 * lists, and ExpireRoutes removes entries whose IsExpired is true. A change in adapter status is
 * pushed to every existing entry. Each collection is guarded by a lock on itself. SetAdapterStatus
 * is the one method that holds both locks, taking the entries lock before the adapter-set lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common;

namespace BRIVOTEC.Network.Logical
{
internal class NetworkRoutingTable
{
    public NetworkAddress LocalAddress { get; }

    public IEnumerable<LogicalEntry> Entries => GetEntries();

    public event EventHandler Reported;

    public NetworkRoutingTable(NetworkAddress localaddress)
    {
        this.LocalAddress = localaddress ?? throw new ArgumentNullException(nameof(localaddress));
        _entries = new();
        _adaptersavailable = new();
    }

    //------------------------------------------------------------<COMMON>
    public override string ToString() => "NRT(" + this.LocalAddress?.ToString() + ")";

    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
        if (condition) Log.Create(severity)
            .WithHeader("[{0,-30}] {1}", this, message)
            .WithData(data)
            .Submit();
    }        
    //------------------------------------------------------------</COMMON>
    
    /// <summary>
    /// Returns an entry mapped to given address.
    /// </summary>
    /// <param name="address">Address</param>
    /// <param name="createif">If set to true will create a new entry that does not exist.</param>
    public LogicalEntry GetEntry(NetworkAddress address, bool createif)
    {   LogicalEntry result;
        // The lookup and the insert happen under one lock, so two callers asking for the same new
        // address get the same entry. If createif is false, a missing address returns null.
        lock (_entries)
        {   if (!_entries.TryGetValue(address, out result) && createif)
            {   result = new LogicalEntry(this, address);
                _entries.Add(address, result);
            }
        }
        return result;
    }

    public IEnumerable<LogicalEntry> ReadEntries(DateTime notbefore, int recordcountlimit = int.MaxValue, Func<LogicalEntry, bool> filter = null)
    {   filter ??= (LogicalEntry _) => true;        
        IEnumerable<LogicalEntry> result;
        // Only entries modified strictly after notbefore are kept, ordered oldest first, and a
        // null filter accepts all. For example, entries modified at times 10, 20 and 30, with
        // notbefore 20 and a limit of 1, yield only the entry at 30. ToList copies the result
        // inside the lock, so callers never enumerate the live dictionary.
        lock (_entries)
        {   result = _entries.Values.Where(filter).Where(e => notbefore < e.LastModified).OrderBy(e => e.LastModified).Take(recordcountlimit).ToList();
        }
        return result;
    }

    /// <summary>
    /// Returns true if the adapter is available.
    /// </summary>
    public bool IsAdapterAvailable(NetworkAddress address)
    {   lock (_adaptersavailable)
        {   return _adaptersavailable.Contains(address);
        }
    }

    /// <summary>
    /// Sets the status of the adapter.
    /// </summary>
    public bool SetAdapterStatus(NetworkAddress address, bool available)
    {   bool result;
        // The method returns true only when the set really changes. Adding an address already
        // present, or removing one that is absent, returns false and leaves the entries untouched.
        // The entries lock stays held while every entry is updated.
        lock (_entries)
        {   lock (_adaptersavailable)
            {   if (available && _adaptersavailable.Add(address)) result = true;
                else if (!available && _adaptersavailable.Remove(address)) result = true;
                else result = false;
            }
            if (result)
            {   foreach (LogicalEntry entry in _entries.Values)
                {   entry.SetAdapterStatus(address, available);
                }                
            }
        }
        return result;
    }

    /// <summary>
    /// Signals on the routes have been reported on.
    /// </summary>
    public void Report(object subject)
    {   Reported?.Invoke(subject, null);
    }

    /// <summary>
    /// Expires any obsolete routes on this table.
    /// </summary>
    public void ExpireRoutes()
    {   lock (_entries)
        {   var expired = _entries.Values.Where(p => p.IsExpired).Select(p => p.DestinationAddress).ToList();
            // Addresses are collected into a list first because removing keys from a Dictionary
            // while enumerating its Values throws.
            foreach (NetworkAddress address in expired)
            {   _entries.Remove(address);
            }
        }
    }

    /// <summary>
    /// Copies the entries under the lock, so the Entries property gives callers a snapshot that
    /// later changes do not affect.
    /// </summary>
    private IEnumerable<LogicalEntry> GetEntries()
    {   IEnumerable<LogicalEntry> entries;
        lock (_entries)
        {   entries = _entries.Values.ToList();
        }
        return entries;
    }
    
    private readonly Dictionary<NetworkAddress, LogicalEntry> _entries;
    private readonly HashSet<NetworkAddress> _adaptersavailable;
}
}
