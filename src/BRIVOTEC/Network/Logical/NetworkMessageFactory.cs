/*
 * Builds the messages and resolver elements that the logical network layer sends, keeping no state
 * between calls. Reply builders swap the original message's sender and recipient and copy its
 * Timestamp into RequestTimestamp, while new requests take the sender node's address. Service
 * publications and resolver requests take endpoint bindings from the adapter. Relay wrappers are
 * built by serializing the message into a RelayStream tagged with its message type.
 */
using System;
using System.Linq;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Network.Physical.Elements;

namespace BRIVOTEC.Network.Logical
{
public static class NetworkMessageFactory
{
    /// <summary>
    /// Creates a network transmission status message.
    /// </summary>
    public static TransmissionStatusMessage CreateTransmissionStatusMessage(INetworkAdapter adapter, Message originalmessage, TransmissionStatusCode statuscode, string reasontext = null, long session = 0L)
    {   var result = new TransmissionStatusMessage
        {   Sender = originalmessage.Recipient,
            Recipient = originalmessage.Sender,
            Timestamp = TimestampFactory.GetNextTimestamp(),
            RequestTimestamp = originalmessage.Timestamp,
            ReasonText = reasontext,
            StatusCode = statuscode,
            Session = session
        }; 
        // The adapter list is assigned after the initializer as a one-element list holding only
        // the adapter's own local address.
        result.AdapterList = new[] { adapter.LocalAddress }.ToList();
        return result;
    }

    /// <summary>
    /// Follows the same reply pattern as the transmission status: it goes from the original
    /// recipient back to the original sender, with a fresh timestamp and the request's timestamp
    /// echoed. No session or adapter list is set.
    /// </summary>
    public static Message CreateServiceStatusMessage(INetworkAdapter adapter, Message originalmessage, ServiceStatusCode statuscode, string errormessage = null)
    {   var result = new ServiceStatusMessage
        {   Sender = originalmessage.Recipient,
            Recipient = originalmessage.Sender,
            Timestamp = TimestampFactory.GetNextTimestamp(),
            RequestTimestamp = originalmessage.Timestamp,
            ErrorMessage = errormessage,
            StatusCode = statuscode
        }; 
        return result;
    }

    /// <summary>
    /// Creates a request to exchange networking information.
    /// </summary>
    public static NetworkStatusMessage CreateNetworkStatusRequest(INetworkNode sender, NetworkAddress recipient)
    {
        // A request carries only its sender and recipient, and no timestamp is assigned here.
        var result = new NetworkStatusMessage();
        result.Sender = sender.Address;
        result.Recipient = recipient;
        return result;
    }

    /// <summary>
    /// Creates a response to a request to exchange networking information.
    /// </summary>
    public static NetworkStatusMessage CreateNetworkStatusResponse(INetworkNode sender, NetworkStatusMessage request)
    {
        var result = new NetworkStatusMessage();
        result.Sender = sender.Address;
        // The response goes back to whoever sent the request, and RequestTimestamp repeats the
        // request's Timestamp so the two can be paired.
        result.Recipient = request.Sender;
        result.RequestTimestamp = request.Timestamp;
        return result;
    }

    /// <summary>
    /// Creates a wrapper for given message.
    /// </summary>
    public static RelayMessage CreateRelayMessage(Message message)
    {   MessageType mt = MessageClass.GetMessageType(message);
        // The body is serialized once, up front, through MessageSerialization.SerializeToStream.
        // That call picks a serializer from the registry by the message's type ID and throws
        // NotSupportedException if none is registered. The wrapper keeps the original message,
        // this stream and the type together.
        RelayStream ms = MessageSerialization.SerializeToStream(message);
        RelayMessage result = new RelayMessage(message, ms, mt);
        return result;
    }

    /// <summary>
    /// Creates a request to lookup a service.
    /// </summary>
    public static ServiceResolverElement CreateServiceLookup(string servicename, int depth = 1)
    {
        // The default depth is 1, so a lookup goes one level beyond the local resolver unless the
        // caller asks for more.
        ServiceResolverElement result = new ServiceResolverElement();
        result.Action = ServiceResolverAction.Lookup;
        result.ServiceName = servicename;
        result.MaximumDepth = depth;
        return result;
    }

    /// <summary>
    /// Creates a request to advertise or revoke a service.
    /// </summary>
    public static ServiceResolverElement CreateServicePublication(INetworkAdapter adapter, INetworkNode sender, string servicename, bool revoke = false, BindScope scope = BindScope.Default)
    {   var bindings = adapter.GetAdapterBindings(scope).ToList();
        // If the requested scope yields no bindings, the local bindings are published instead. For
        // example, a Default scope with no bindings but two local ones advertises the two local
        // ones. The endpoint ends up empty only when both queries return nothing.
        if (bindings.Count == 0) bindings = adapter.GetAdapterBindings(BindScope.Local).ToList();
        var result = new ServiceResolverElement();
        result.ServiceName = servicename;
        result.Action = revoke? ServiceResolverAction.Revocation : ServiceResolverAction.Publication;
        // The depth follows the requested scope, not the fallback. Local gives 0 and any other
        // scope gives 1, even when the bindings came from the Local fallback above.
        result.MaximumDepth = scope == BindScope.Local? 0 : 1;
        var endpoint = new ServiceEndpointDescriptor();
        endpoint.ServiceAddress = sender.Address;
        endpoint.Bindings = bindings;
        // The element returned by WithEndpoint replaces result, so only that returned element is
        // handed back.
        result = result.WithEndpoint(endpoint);
        return result;
    }

    /// <summary>
    /// Wraps a resolver element in a NetworkStatusMessage addressed to the adapter's own local
    /// address, not to a remote node. Only Publication attaches an endpoint; every other action
    /// sends just the action and the service name.
    /// </summary>
    public static NetworkStatusMessage CreateServiceResolverRequest(INetworkAdapter adapter, INetworkNode sender, string servicename, ServiceResolverAction action = ServiceResolverAction.Lookup)
    {   var content = new ServiceResolverElement();
        content.Action = action;
        content.ServiceName = servicename;
        switch (action)
        {   case ServiceResolverAction.Publication:
                var endpoint = new ServiceEndpointDescriptor();
                endpoint.ServiceAddress = sender.Address;
                // .. only publish default bindings
                endpoint.Bindings = adapter.GetAdapterBindings(BindScope.Default).ToList();                         
                content = content.WithEndpoint(endpoint);
                break;
        }
        var result = new NetworkStatusMessage();
        result.Sender = sender.Address;        
        result.Recipient = adapter.LocalAddress;
        // The message returned by WithContent replaces result, and that returned message is the
        // one handed back.
        result = result.WithContent(content);
        return result;
    }
}
}
