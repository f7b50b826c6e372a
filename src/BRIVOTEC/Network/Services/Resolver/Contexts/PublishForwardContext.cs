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
    /// Forwards the parent's request element to the adapter's address, one level less deep (as a
    /// forwarded lookup is), so a publication is not sent back and forth between adapters for
    /// good. It registers with the parent as its last step.
    /// </summary>
    public PublishForwardContext(ElementContext parent, ServiceAdapterEntry sae) : base(parent)
    {
      Destination = sae.AdapterAddress;
      RequestElement = parent.Request.Clone();
      RequestElement.MaximumDepth = System.Math.Max(0, RequestElement.MaximumDepth - 1);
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
