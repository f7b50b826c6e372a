/*
 * Forwards the lookup of one service name to remote resolvers and adds the endpoints they return
 * to the parent element context. The constructor copies the element with one less depth and joins
 * the parent's children. ApplyResponse hands every resolver element of a reply to the parent
 * before the base class checks the status and completes.
 */
using System;
using System.Linq;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
  internal class LookupForwardContext : ForwardContext
  {
    /// <summary>
    /// All RADs to be queried about this service name.
    /// </summary>
    public NetworkAddress[] ResolverAddressList { get; }

    /// <summary>
    /// The index of the resolver being currently queried.
    /// </summary>
    public Int32 Index { get; private set; }

    /// <summary>
    /// The actual request.
    /// </summary>
    public ServiceResolverElement RequestElement { get; }

    public LookupForwardContext(ElementContext parent, ServiceResolverElement element, System.Collections.Generic.IEnumerable<NetworkAddress> radlist) : base(parent)
    {
      ResolverAddressList = radlist.ToArray();

      // An empty list is rejected because CreateRequest reads the entry at Index.
      if (ResolverAddressList.Length == 0)
      {
        throw new ArgumentException("E4052-10: non-empty resolver list required.");
      }

      RequestElement = element.Clone();
      // Depth drops by one but never below zero: 3 becomes 2, and 0 stays 0.
      RequestElement.MaximumDepth = Math.Max(0, RequestElement.MaximumDepth - 1);
      // Joining comes last, after the fields are set, because AddChildContext runs the parent's
      // completion check.
      parent.AddChildContext(this);
    }

    public override void ApplyResponse(NetworkStatusMessage response)
    {
      if (response.Contents is object && Parent is ElementContext ec)
      {
        foreach (var x in response.Contents.OfType<ServiceResolverElement>())
        {
          ec.AddResponse(x);
        }
      }

      base.ApplyResponse(response);
    }

    protected override NetworkStatusMessage CreateRequest()
    {
      var message = base.CreateRequest();
      // Index starts at 0 and nothing in this class changes it, so the request goes to the first
      // resolver in the list.
      message.Recipient = ResolverAddressList[Index];
      message = message.WithContent(RequestElement);
      return message;
    }
  }
}
