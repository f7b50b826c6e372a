using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Services.Resolver.Abstract;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Contexts
{
  /// <summary>
  /// Tracks the processing of a service-name inside the request.
  /// 
  /// The following members are provided:
  /// - One element per adapter that has a publication
  /// - One element per lookup
  /// </summary>
  internal class ElementContext : ResolverContainerContext
  {
    readonly Lazy<ServiceResolverElement> _response;
    readonly Lazy<Int32> _hop;

    public List<ServiceEndpointDescriptor> Endpoints { get; set; }

    public Int32 Hop => _hop.Value;

    public ServiceResolverElement Request { get; }

    public ServiceResolverElement Response => _response.Value;

    public ServiceResolverStatusCode Status { get; set; }

    public Boolean WasModified { get; set; }

    /// <summary>
    /// Starts without a parent. RequestContext attaches it through WithParent.
    /// </summary>
    public ElementContext(ServiceResolverElement request) : base(parent: null)
    {
      Request = request ?? throw new ArgumentNullException(nameof(request));
      _response = new Lazy<ServiceResolverElement>(ValidateResponse);
      _hop = new Lazy<Int32>(ValidateHop);
    }

    /// <summary>
    /// Null or empty endpoint lists are ignored, so Endpoints stays null if no response carried
    /// any. The responses of the remote resolvers a lookup asks arrive on several threads.
    /// </summary>
    public void AddResponse(ServiceResolverElement sre)
    {
      if (0 < sre.Endpoints?.Count)
      {
        lock (Items)
        {
          Endpoints = Endpoints ?? new List<ServiceEndpointDescriptor>();
          Endpoints.AddRange(sre.Endpoints);
        }
      }
    }

    /// <summary>
    /// Built once on first access. Changes to Status, Error or Endpoints made afterwards are not
    /// reflected. A non-successful Status takes precedence over the error's own mapping.
    /// </summary>
    private ServiceResolverElement ValidateResponse()
    {
      var response = new ServiceResolverElement();
      response.Action = Request.Action;
      response.ServiceName = Request.ServiceName;
      response.MaximumDepth = Request.MaximumDepth;
      response.Endpoints = Endpoints;

      if (Error != null)
      {
        if (Status == ServiceResolverStatusCode.Successful)
        {
          if (Error is ServiceNameException)
          {
            response.StatusCode = ServiceResolverStatusCode.InvalidServiceName;
          }
          else
          {
            response.StatusCode = ServiceResolverStatusCode.UnspecifiedError;
          }
        }
        else
        {
          response.StatusCode = Status;
        }

        response.ErrorMessage = Error.ToSummaryString();
      }
      else
      {
        response.StatusCode = Status;
      }

      return response;
    }

    /// <summary>
    /// Taken from the parent RequestContext, or Int32.MaxValue without one. It is cached, so
    /// reading it before a parent is set fixes it at Int32.MaxValue.
    /// </summary>
    private int ValidateHop()
    {
      return (Parent as RequestContext)?.Request?.Hop ?? Int32.MaxValue;
    }
  }
}
