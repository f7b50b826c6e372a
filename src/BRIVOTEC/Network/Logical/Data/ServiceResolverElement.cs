/*
 * One service-resolver record carried inside a NetworkStatusMessage: an action, a service name, a
 * depth limit and the endpoints found, plus error fields. Clone is shallow, so the copy shares the
 * same Endpoints list. WithEndpoint ignores null and creates the list on first use.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Network.Logical.Data
{
    public class ServiceResolverElement
    {
        public ServiceResolverAction Action;
        public string ServiceName;
        public int MaximumDepth;
        public List<ServiceEndpointDescriptor> Endpoints;

        public string ErrorMessage;
        public ServiceResolverStatusCode StatusCode;

        public ServiceResolverElement() : base() { }

        public ServiceResolverElement Clone() =>
            (ServiceResolverElement)MemberwiseClone();

        public override string ToString() =>
            "SRE(" + Action + ")";

        public ServiceResolverElement WithEndpoint(
            ServiceEndpointDescriptor sep)
        {
            if (null != sep)
            {
                Endpoints = Endpoints ?? new List<ServiceEndpointDescriptor>();
                Endpoints.Add(sep);
            }

            return this;
        }
    }
}
