/*
 * Base for resolver contexts that forward one request to another node and wait for the reply.
 * RequestMessage is built lazily on first access, so CreateRequest in a subclass can use fields
 * that its own constructor sets after this constructor has run. TransactionKey joins that
 * message's sender and timestamp ticks. ApplyResponse checks the reply for a successful resolver
 * element, logs the outcome and then completes the context; SetFailed completes it with an error.
 */
using System;
using System.Linq;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;
using BRIVOTEC.Network.Logical.Data;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
  internal abstract class ForwardContext : ResolverContext
  {
    Lazy<NetworkStatusMessage> _request;

    public ForwardContext(ResolverContext parent) : base(parent)
    {
      InvalidateRequest();
    }

    public NetworkStatusMessage RequestMessage => _request.Value;

    public String TransactionKey => RequestMessage.Sender + ":" + RequestMessage.Timestamp.Ticks;

    private void InvalidateRequest()
    {
      // A new Lazy drops any message already built, and the next read of RequestMessage calls
      // CreateRequest again.
      _request = new Lazy<NetworkStatusMessage>(CreateRequest);
    }

    protected virtual NetworkStatusMessage CreateRequest()
    {
      var message = new NetworkStatusMessage();
      message.Timestamp = UniqueTimeSource.GetUniqueTime();
      return message;
    }

    public virtual void ApplyResponse(NetworkStatusMessage response)
    {
      Exception error = null;

      try
      {
        var content = response.Contents.OfType<ServiceResolverElement>().FirstOrDefault();

        if (content == null)
        {
          throw new ApplicationException("E5098-01: service resolver element missing.");
        }

        if (content.StatusCode != ServiceResolverStatusCode.Successful)
        {
          throw new ApplicationException("E5098-02: service resolver action not successful (" + content.StatusCode + ").");
        }
      }
      catch (Exception ex)
      {
        error = ex;
      }
      finally
      {
        var hit = error == null;
        // A failure is logged as an error even when Verbose is off; a success is logged only when
        // Verbose is on.
        if (Verbose || error != null)
        {
          Log.Create(error == null ? LogSeverity.info : LogSeverity.error).WithHeader($"[{ToString().PadRight(30)}] R4034-11: service-resolver forwarding response " + (hit ? "successful" : "failed") + ":").WithFormattedData(response).Submit();
        }
      }

      // Close state regardless.
      SetComplete();
    }

    public void SetFailed(Exception error)
    {
      SetComplete(error);
    }
  }
}
