using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
  /// <summary>
  /// Tracks the sending of a service publication to one adapter.
  /// </summary>
  internal class PublishForwardContext : ForwardContext
  {
    public NetworkAddress Destination { get; }

    public ServiceResolverElement RequestElement { get; }

    /// <summary>
    /// Forwards the parent's request element unchanged to the adapter's address. It registers with
    /// the parent as its last step.
    /// </summary>
    public PublishForwardContext(ElementContext parent, ServiceAdapterEntry sae) : base(parent)
    {
      Destination = sae.AdapterAddress;
      RequestElement = parent.Request;
      parent.AddChildContext(this);
    }

    protected override NetworkStatusMessage CreateRequest()
    {
      var message = base.CreateRequest();
      message.Recipient = Destination;
      message = message.WithContent(RequestElement);
      return message;
    }
  }
}
