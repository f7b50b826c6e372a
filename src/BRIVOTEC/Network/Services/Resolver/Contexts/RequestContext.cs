/*
 * Root of the tree for one incoming resolver request. It adopts the element contexts as children
 * and builds the reply once they are all complete. Its own part is marked done at once, so
 * completion depends only on the elements. The reply swaps sender and recipient, refers to the
 * request timestamp and holds one response element per element context, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Services.Resolver.Abstract;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
	internal class RequestContext : ResolverContainerContext
	{
		readonly Lazy<NetworkStatusMessage> _response;

		public IEnumerable<ElementContext> Elements => Items.OfType<ElementContext>();

		public Boolean HasElements => 0 < Items.Count;

		public NetworkStatusMessage Request { get; }

		public NetworkStatusMessage Response => _response.Value;

		public RequestContext(NetworkStatusMessage request, IEnumerable<ElementContext> elements) : base(parent: null)
		{
			Request = request;
			IsContextCompleted = true;
			// WithParent points each element at this context, so their completion reaches it
			// through TryComplete.
			Items.AddRange(elements.Select(e => e.WithParent(this)));
			_response = new Lazy<NetworkStatusMessage>(ValidateResponse);
		}

		public override void AddChildContext(ResolverContext other)
		{
			// The children are fixed at construction, and adding one later throws.
			throw new System.InvalidOperationException();
		}

		NetworkStatusMessage ValidateResponse()
		{
			// A Lazy created from a factory in the default mode caches this exception, so reading
			// Response too early makes every later read throw.
			if (!IsCompleted)
			{
				throw new System.InvalidOperationException("E4045-17: request context is not completed.");
			}

			var message = new NetworkStatusMessage();
			message.Sender = Request.Recipient;
			message.Recipient = Request.Sender;
			message.Timestamp = TimestampFactory.GetNextTimestamp();
			message.RequestTimestamp = Request.Timestamp;
			message.Contents = Elements.Select(e => e.Response).Cast<Object>().ToList();
			return message;
		}
	}
}
