/*
 * Base for network services bound to one adapter. The constructor registers the service with the
 * component registry, and entering the Final state unregisters it. SendRequest records each
 * outgoing request by its timestamp before dispatching it, so a later reply can find the request
 * with GetPendingRequest and drop it with ClearPendingRequest. SendResponse dispatches without
 * recording anything. Transact is the per-message hook; the default yields nothing and only
 * reports the message as unprocessed.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using Common;
using Common.Stateful;

namespace BRIVOTEC.Network.Services.Abstract
{
  public class NetworkServiceBase : StatefulObject, INetworkNode, IDisposable
  {
    /// <summary>
    /// Requests sent and not yet cleared, keyed by message timestamp; a second request with an
    /// equal timestamp replaces the first. Every access locks this dictionary.
    /// </summary>
    private readonly Dictionary<DateTime, Message> _pendingrequests;

    protected INetworkAdapter Adapter { get; }

    public NetworkAddress Address => Adapter.LocalAddress;

    public Int32 NumberOfPendingRequests => _pendingrequests.Count;

    public NetworkServiceBase(INetworkAdapter adapter)
    {
      Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
      _pendingrequests = new Dictionary<DateTime, Message>();
      ComponentRegistry.Instance.Register(this);
    }

    protected virtual Boolean ShowUnprocessed => false;

    protected virtual bool ShowWarnings => true;

    public override String ToString() => GetType().Name + "(" + Address + ")";

    protected void Warning(String message, params Object[] data)
    {
      Warning(ShowWarnings, message, data);
    }

    public virtual IEnumerable<Message> Transact(Message message)
    {
      // ShowUnprocessed, false unless a subclass overrides it, is passed as the condition for this
      // warning.
      Warning(ShowUnprocessed, "W4061-20: service [" + this + "] did not process message [" + message + "].");
      yield break;
    }

    protected override void OnEnterState(StatefulObject.StateBase snew)
    {
      base.OnEnterState(snew);

      if (State is Final)
      {
        ComponentRegistry.Instance.UnRegister(this);
      }
    }

    protected virtual void SendRequest(Message message)
    {
      lock (_pendingrequests)
      {
        // The request is recorded before Dispatch runs, so a reply that arrives during dispatch
        // can already be matched.
        _pendingrequests[message.Timestamp] = message;
      }

      Adapter.Dispatch(message);
    }

    protected virtual void SendResponse(Message message)
    {
      Adapter.Dispatch(message);
    }

    protected virtual Message GetPendingRequest(DateTime timestamp)
    {
      lock (_pendingrequests)
      {
        // The message stays null when nothing is pending under that timestamp.
        _pendingrequests.TryGetValue(timestamp, out var message);
        return message;
      }
    }

    protected virtual void ClearPendingRequest(DateTime timestamp)
    {
      lock (_pendingrequests)
      {
        _pendingrequests.Remove(timestamp);
      }
    }

    /// <summary>
    /// Sender and recipient are both this node's adapter address, so the publication (or revocation
    /// when revoke is true) is addressed to the local adapter under a fresh unique timestamp.
    /// </summary>
    protected virtual NetworkStatusMessage CreateServicePublishRequest(String servicename, Boolean revoke = false, BindScope scope = BindScope.Default)
    {
      var sre = NetworkMessageFactory.CreateServicePublication(Adapter, this, servicename, revoke, scope);
      var message = new NetworkStatusMessage();
      message.Sender = Address;
      message.Recipient = Adapter.LocalAddress;
      message.Timestamp = UniqueTimeSource.GetUniqueTime();
      message.WithContent(sre);
      return message;
    }
  }
}
