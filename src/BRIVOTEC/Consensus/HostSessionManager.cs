/*
 * Serves host-side session requests that arrive as relay messages. The body is deserialized into
 * an object, Transact picks an operation by the object's runtime type and forwards it to
 * CUBEFunctionDriver, and the result is serialized into a reply addressed back to the sender. A
 * failure inside Transact becomes an ErrorIndication in the reply instead of an exception. The
 * serializer is a static field shared by all instances.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using Serialization.OBTANOR;
using DRATAVEL.Serialization;

namespace BRIVOTEC.Consensus
{
  class HostSessionManager : StatefulObject
  {
    public static IS4450Serializer Serializer = new CUBE4450Serializer();

    public HostSessionManager(NetworkConsensusNode node) 
    { 
      Node = node; 
    }

    public NetworkConsensusNode Node { get; }

    protected bool ShowIO
    {
      get { return false; }
    }

    /// <summary>
    /// Because this is an iterator, nothing here runs, not even deserialization, until the caller
    /// enumerates the result. A deserialization failure is outside the try and propagates to the
    /// caller.
    /// </summary>
    public IEnumerable<Message> ReceiveMessage(IFunctionCallContext fcc, RelayMessage request)
    {
      var response = new RelayMessage((RelayStream)null);
      response.Recipient = request.Sender;
      response.Sender = request.Recipient;
      response.RequestTimestamp = request.Timestamp;

      object input = Serializer.DeserializeFromStream<object>(request.Body);

      object output;

      try
      {
        // The sender is used only for tracing in the status branch.
        output = Transact(fcc, input, request.Sender);
      }
      catch (Exception oops)
      {
        Warning(true, "U4762-17: CUBE session HOST error: " + oops.Message, oops);
        output = new ErrorIndication { ErrorMessage = oops.ToSummaryString() };
      }

      Serializer.SerializeToStream(response.Body, output);
      // Flushing hands any buffered serialized bytes to the body stream before the reply is
      // yielded.
      response.Body.Flush();

      yield return response;
    }

    private object Transact(IFunctionCallContext fcc, object input, NetworkAddress sender)
    {
      object output;

      if(input is StatusRequest request)
      {
        var items = new List<object>();
        Trace(ShowIO, "W4762-23: CUBE session STATUS ----- " + sender?.ToString() + " ---->", ObjectDebugFormatter.ToDebugString(request));

        StatusResponse statusresponse=CUBEFunctionDriver.Status(fcc, request);
        foreach (object item in statusresponse.Items)
        {
          if (item is NodeStatus status)
          {
            // Of the NodeStatus items, only this node's own entry is kept and filled with local
            // consensus figures. NodeStatus items for other addresses are dropped, and other kinds
            // of item pass through unchanged.
            if (ByteArrayComparer.CompareS(status.LNA, Node.Address.BAddress) == 0)
            {
              status.IsConsensusNode = Node.IsReady;
              status.NumberOfNodes = Node.Contingent.NumberOfConsensusNodes;
              status.NumberOfKeys = Node.Urn.Count;
              items.Add(status);
            }
            else
            {
            }
          }
          else
            items.Add(item);
        }
        statusresponse.Items = items;
        output = statusresponse;
        Trace(ShowIO, "W4762-23: CUBE session STATUS <---- " + sender?.ToString() + " -----", ObjectDebugFormatter.ToDebugString(output));
      }
      else if(input is StreamKeySet keys)
      {
        // HEAD: the keys of the set this node does not hold
        output = new StreamKeySet { StreamKeys = (keys.StreamKeys ?? new List<byte[]>()).Where(k => !CUBEFunctionDriver.Head(fcc, new HeadParameters { ContentKey = k }).Exists).ToList() };
      }
      else if(input is ManifestRequest manifest)
        output = CUBEFunctionDriver.Manifest(fcc, manifest);
      else if(input is SubscribeRequest subscribe)
        output = CUBEFunctionDriver.Subscribe(fcc, subscribe);
      else if(input is RetentionRequest retain)
        output = CUBEFunctionDriver.Retain(fcc, retain);
      else if(input is PullParameters pull)
        output = CUBEFunctionDriver.Pull(fcc, pull);
      else
        throw new NotSupportedException("R4762-18: CUBE host session did not support [" + input?.ToString() + "].");

      return output;
    }
  }
}
