/*
 * Wraps one service endpoint descriptor, held in the Provider field.
 */
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Consensus.Data
{
    public class QuotaPromise
    {
        public ServiceEndpointDescriptor Provider;
    }
}
