/*
 * Stores service-name publications and answers lookups from them. Write validates the name. For a
 * publication it records each endpoint's adapter bindings and expiry and links the service to the
 * name; for any other action it removes each endpoint's service. Either way it returns, as
 * Forwards, the adapter entries still in the Initial state. Read goes from a name to its services,
 * keeps those the adapter has a route to, and rebuilds endpoint descriptors from the stored
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BRIVOTEC;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using Common;

namespace BRIVOTEC.Network.Services.Resolver
{
  /// <summary>
  /// Catalog of service names. It keeps three maps: name to service addresses, service address to
  /// the adapters that reach it with their expiry, and adapter address to binding data. Each map is
  /// locked wherever an entry is looked up, added or removed.
  /// </summary>
  internal class ServiceCatalog : IServiceCatalog
  {
    /// <summary>
    /// Matches one or more letters, digits, dots, colons, hyphens or underscores, ignoring case:
    /// "print.svc:a-1" matches, while "a b" does not.
    /// </summary>
    public static readonly Regex ServiceNameValidator = new Regex(@"^[a-z0-9\.\:\-_]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    protected static readonly List<ServiceEndpointDescriptor> NoEndPoints = new List<ServiceEndpointDescriptor>();

    private readonly Dictionary<string, NameEntry> _names;
    private readonly Dictionary<NetworkAddress, ServiceEntry> _services;
    private readonly Dictionary<NetworkAddress, AdapterEntry> _adapters;

    public INetworkAdapter Adapter { get; }

    public object Label { get; set; }

    public NetworkAddress LocalAddress => Adapter.LocalAddress;

    public IEnumerable<string> Names => _names.Keys;

    public ServiceCatalog(INetworkAdapter adapter)
    {
      Adapter = adapter ?? throw new ArgumentNullException();
      _names = new Dictionary<string, NameEntry>();
      _services = new Dictionary<NetworkAddress, ServiceEntry>();
      _adapters = new Dictionary<NetworkAddress, AdapterEntry>();
    }

    protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(ServiceCatalogTraceFlag));

    public override String ToString() => GetType().Name + (Label == null ? "" : "(" + Label + ")");

    protected void Trace(String message, params Object[] args)
    {
      if (Verbose)
      {
        Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(args).Submit();
      }
    }

    public CatalogResult Write(ServiceResolverElement element)
    {
      // A malformed name throws ServiceNameException before any map is touched; element contexts
      // turn this exception into InvalidServiceName.
      var serviceName = ValidateServiceName(element.ServiceName);
      var changed = false;
      var isPublication = element.Action == ServiceResolverAction.Publication;
      var result = new CatalogResult();
      result.Forwards = new List<ServiceAdapterEntry>();
      // The name entry is created even for a removal or an element with no endpoints.
      var nentry = GetNameEntry(serviceName, true);

      foreach (var ep in element.Endpoints ?? Enumerable.Empty<ServiceEndpointDescriptor>())
      {
        if (isPublication)
        {
          var sentry = GetServiceEntry(ep.ServiceAddress, true);

          foreach (var ad in ep.Bindings)
          {
            // The |= operator does not short-circuit, so both the binding update and the expiry
            // update run for every binding, and changed stays true once either reports a change.
            changed |= GetAdapterEntry(ad.AdapterAddress, true).Apply(ad);
            changed |= sentry.AddAdapter(ad.AdapterAddress, ep.ExpirationTime);
          }

          changed |= nentry.AddService(sentry.ServiceAddress);
          // Only adapters of this service that are still in the Initial state are added to
          // Forwards.
          result.Forwards.AddRange(sentry.GetAdapterEntries(ServiceAdapterState.Initial));

          Trace(
            "M4029-06: INSERT " + serviceName + " -> " + ep.ServiceAddress + " via " +
            ep.Bindings.Select(u => u.AdapterAddress + ": " + u.PhysicalEndpoints.ToSeparatorList()).ToSeparatorList(),
            Log.GetStackTrace());
        }
        else
        {
          var se = GetServiceEntry(ep.ServiceAddress, false);

          if (se != null)
          {
            // This removes the whole service entry with all its adapters, but the adapter binding
            // entries in _adapters stay.
            lock (_services) { _services.Remove(ep.ServiceAddress); }
            result.Forwards.AddRange(se.GetAdapterEntries(ServiceAdapterState.Initial));
          }

          // Removals never set changed, so Modified stays false when only deletions happened.
          nentry.RemoveService(ep.ServiceAddress);
          Trace("U4051-10: DELETE " + serviceName + " -> " + ep.ServiceAddress);
        }
      }

      result.Modified = changed;
      return result;
    }

    public IEnumerable<ServiceEndpointDescriptor> Read(String sname)
    {
      var entry = GetNameEntry(sname, false);

      if (entry != null)
      {
        // Services without an available route through the adapter are left out of the result.
        foreach (var serviceaddress in entry.ServiceAddresses.Where(e => Adapter.IsRouteAvailable(e)))
        {
          var sentry = GetServiceEntry(serviceaddress, false);

          if (sentry != null)
          {
            var bindings = new List<AdapterData>();

            foreach (var adapteraddress in sentry.AdapterAddresses)
            {
              var aentry = GetAdapterEntry(adapteraddress, false);

              if (aentry != null)
              {
                bindings.Add(aentry.GetBinding());
              }
            }

            // A service with no binding entries for any of its adapters is left out and only
            // logged.
            if (0 < bindings.Count)
            {
              var sep = new ServiceEndpointDescriptor();
              sep.ServiceAddress = serviceaddress;
              sep.ExpirationTime = sentry.ExpirationTime;
              sep.Origin = LocalAddress;
              sep.Bindings = bindings;
              yield return sep;
            }
            else
            {
              Log.Restraint("R4852-15: no bindings!");
            }
          }
        }
      }
    }

    private AdapterEntry GetAdapterEntry(NetworkAddress address, Boolean create)
    {
      AdapterEntry entry;

      lock (_adapters)
      {
        // The single & always runs TryGetValue. A new entry is created only when the key is
        // missing and create is true; when the key is missing and create is false, the method
        // returns null. GetServiceEntry and GetNameEntry follow the same pattern.
        if (!_adapters.TryGetValue(address, out entry) & create)
        {

          entry = new AdapterEntry(address);
          _adapters.Add(address, entry);
        }
      }

      return entry;
    }

    private ServiceEntry GetServiceEntry(NetworkAddress address, Boolean create)
    {
      ServiceEntry entry;

      lock (_services)
      {
        if (!_services.TryGetValue(address, out entry) & create)
        {

          entry = new ServiceEntry(address);
          _services.Add(address, entry);
        }
      }

      return entry;
    }

    private NameEntry GetNameEntry(String sname, Boolean create)
    {
      NameEntry entry;

      lock (_names)
      {
        if (!_names.TryGetValue(sname, out entry) & create)
        {

          entry = new NameEntry(sname);
          _names.Add(sname, entry);
        }
      }

      return entry;
    }

    private String ValidateServiceName(String argument)
    {
      // Null, whitespace-only and non-matching names all throw the same exception.
      if (String.IsNullOrWhiteSpace(argument) || !ServiceNameValidator.IsMatch(argument))
      {
        throw new ServiceNameException("E4050-03: service-name was missing or malformed.");
      }

      return argument;
    }
  }
}
