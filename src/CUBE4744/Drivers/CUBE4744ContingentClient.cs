/*
 * Drives a contingent of consensus nodes for CUBE requests by wrapping each call in a consensus
 * operation and running it through the one IContingentClientNode. Byte keys are turned into
 * ConsensusKey values, the lazily built security context is set on the operations, and operation
 * output is copied into the CUBE response type. Head, manifest, pull, retention and subscribe
 * requests go through Session, which sends them inside a StatusOperation and keeps the node
 * answers of the wanted type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;

using DRATAVEL;
using Common;

namespace CUBE4744.Drivers
{
  public class CUBE4744ContingentClient : ICUBE4365Client, IDisposable
  {
    /// <summary>
    /// Built on the first read of Security, once per client; it stays null when no user certificate
    /// was given.
    /// </summary>
    private readonly Lazy<IClientSecurityContext> _security;

    public IAccessTokenFactory TokenFactory { get; set; }

    public string Location { get; set; }

    public bool UseWebSocket { get; set; }

    protected IContingentClientNode Node { get; }

    public X509Certificate2 UserCredential { get; }

    public IClientSecurityContext Security => _security.Value;

    public object Credential { get; set; }

    /// <summary>
    /// Only the node is required; a null certificate is allowed and leaves Security null.
    /// </summary>
    internal CUBE4744ContingentClient(IContingentClientNode node, X509Certificate2 cred)
    {
      Node = node ?? throw new ArgumentNullException(nameof(node));
      UserCredential = cred;
      _security = new Lazy<IClientSecurityContext>(ValidateSecurityContext);
    }

    private IClientSecurityContext ValidateSecurityContext()
    {
      return UserCredential != null ? new ClientSecurityContext(UserCredential) : null;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Runs one AttachOperation per parameter set, in order, keeping the results that succeed; if
    /// any set fails, none of the results are returned and an AggregateException with every
    /// collected error is thrown instead.
    /// </summary>
    public async Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters)
    {
      List<Exception> errors = new List<Exception>();
      ConsensusKey key = ConsensusKeyFactory.FromBytes(anchorkey);
      AttachResponse result = new AttachResponse();
      result.AnchorKey = anchorkey;
      result.Results = new List<AttachResult>();
      foreach (AttachParameters p in parameters)
      {
        using (AttachOperation attach = new AttachOperation(key, p) { Security = Security })
        {
          await Node.Execute(attach);
          AttachMessage response = attach.AttachResponse;
          if (response == null)
          {
            errors.Add(new ApplicationException("E4769-14: attach response not received."));
            continue;
          }
          // Each operation carries one parameter set, so exactly one result is expected; zero, two
          // or a missing list all count as incomplete.
          if (1 != (response.Results?.Count ?? 0))
          {
            errors.Add(new ApplicationException("E4771-01: attach response incomplete."));
            continue;
          }
          var ar = response.Results.First();
          if (ar.Disposition == AttachDisposition.Failed)
          {
            string errmsg = ar.ErrorMessage ?? "E4771-02: attach result unspecified error.";
            errors.Add(new ApplicationException(errmsg)); continue;
          }
          result.Results.Add(ar);
        }      
      }
      if (0 < errors.Count)
      {
        throw new AggregateException(errors);
      }
      return result;
    }

    /// <summary>
    /// The consensus nodes announce no attachments (their database accessor has no notification
    /// hub): a contingent's anchors are read by query only.
    /// </summary>
    public Task<INotificationListener> CreateNotificationListener(string instance)
    {
      // Thrown directly by the call rather than returned as a faulted task, because the method is
      // not async.
      throw new NotSupportedException("E4762-31: CUBE contingent " + Node.ContingentName.Quote() + " sends no notifications.");
    }

    public async Task<Stream> Get(byte[] streamkey, Object parameter = null)
    {
      ConsensusKey ckey = ConsensusKeyFactory.FromBytes(streamkey);
      using (GetOperation get = new GetOperation(ckey) { Security = Security })
      {
        // A fresh MemoryStream receives the content and is handed to the caller, who owns it.
        MemoryStream result = new MemoryStream();
        get.Content = result;
        await Node.Execute(get);
        return result;
      }
    }

    public async Task<bool> Head(byte[] streamkey, Object parameter = null)
    {
      // True when the key is not among the missing ones, that is when at least one node holds it.
      return !(await Head(new[] { streamkey })).Any();
    }

    /// <summary>
    /// Returns the keys of the given ones that no node of the contingent holds.
    /// </summary>
    public async Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys)
    {
      return (await Head(new StreamKeySet().WithStreamKeys(keys))).StreamKeys;
    }

    /// <summary>
    /// Returns the set of the given keys that no node of the contingent holds: each node answers
    /// the keys it lacks.
    /// </summary>
    public async Task<StreamKeySet> Head(StreamKeySet argument)
    {
      // Keeps only the keys that every node reports missing: for two nodes answering {A,B} and
      // {B,C}, the result is {B}. A null list from a node counts as empty, and no answers at all
      // makes Aggregate throw InvalidOperationException.
      var missing = (await Session<StreamKeySet>(argument))
        .Select(e => e.StreamKeys ?? new List<byte[]>())
        .Aggregate((a, b) => a.Where(k => b.Any(e => e.SequenceEqual(k))).ToList());
      return new StreamKeySet { StreamKeys = missing };
    }

    public async Task<ManifestResponse> Manifest(ManifestRequest request)
    {
      // Uses the first matching answer; if none came back, First throws InvalidOperationException.
      return (await Session<ManifestResponse>(request)).First();
    }

    /// <summary>
    /// The replication records of all nodes (each holds the records of the keys it masters).
    /// </summary>
    public async Task<PullResult> Pull(PullParameters parameters)
    {
      var results = await Session<PullResult>(parameters);
      // The first answer serves as the container, and its records are replaced by those of all
      // answers, its own included; no answers makes First throw.
      var result = results.First();
      result.ReadResult.Records = results.SelectMany(e => e.ReadResult.Records).ToList();
      return result;
    }

    public Task<PushResult> Push(PushRequest request)
    {
      throw new NotImplementedException();
    }

    public async Task<byte[]> Put(Stream source, PutParameters parameter = null)
    {
      // Rewinds before hashing and again before the upload so the PutOperation reads the content
      // from its start; the content key is the SHA-256 digest of the content.
      source.Position = 0;
      ConsensusKey contentkey = ConsensusKeyFactory.FromBytes(source.ToSHA256());
      source.Position = 0;
      PutOperation put = new PutOperation(contentkey) { Security = Security };
      using (put)
      {
        put.ContentSource = source;
        await Node.Execute(put);
      }
      byte[] result = put.Key.Bytes;
      return result;
    }

    public async Task<QueryResponse> Query(QueryRequest request)
    {
      ConsensusKey anchor = ConsensusKeyFactory.FromBytes(request.AnchorKey);
      using (QueryOperation query = new QueryOperation(anchor))
      {
        query.Security = Security;
        query.Parameters = request.Parameters;
        await Node.Execute(query);
        QueryResponse response = new QueryResponse();
        response.AnchorKey = request.AnchorKey;
        response.Attachments = query.QueryResponse.Attachments;
        return response;
      }
    }

    public async Task<RetentionResponse> Retain(RetentionRequest request)
    {
      return (await Session<RetentionResponse>(request)).First();
    }

    public async Task<StatusResponse> Status(StatusRequest request = null)
    { 
      StatusOperation operation = new StatusOperation();
      operation.Security = Security;
      await Node.Execute(operation);
      // Null when the node produced no status response.
      StatusResponse response = operation.Responses.FirstOrDefault();
      return response;
    }

    public async Task<SubscribeResponse> Subscribe(SubscribeRequest request = null)
    {
      return (await Session<SubscribeResponse>(request ?? new SubscribeRequest())).First();
    }

    /// <summary>
    /// Sends a CUBE request to every node of the contingent (their session service, as the status
    /// request) and returns their answers.
    /// </summary>
    private async Task<List<T>> Session<T>(object request)
    {
      // The CUBE request rides in the Request of a StatusOperation; Results may hold answers of
      // several types, so only those of type T are kept, in returned order.
      using (StatusOperation operation = new StatusOperation { Security = Security, Request = request })
      {
        await Node.Execute(operation);
        return operation.Results.OfType<T>().ToList();
      }
    }

    public async Task<ControlResponse> Control(ControlRequest request)
    {
      using (ControlOperation control = new ControlOperation())
      {
        control.Security = Security;
        control.Action = request.Action;
        await Node.Execute(control);
        ControlResponse response = new ControlResponse();
        response.ContentType = control.OutputContentType;
        // Copies the output into an array so the response is built from its own copy of the
        // operation's output.
        response.Content = control.Output.ToArray();
        return response;
      }
    }
  }
}
