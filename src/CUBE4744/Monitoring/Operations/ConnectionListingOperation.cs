/*
 * Lists the live connections of a contingent's client node. It opens the named contingent, awaits
 * its node, and turns each connector of the node's adapter into a row holding the remote endpoint
 * and the remote address. Results receives the record-set descriptor for
 * ContingentConnectionResult first, followed by the collection of rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Stateful;

using CUBE4744.Monitoring.Abstract;
using CUBE4744.Monitoring.Data;
using BRIVOTEC.Consensus.Client;

namespace CUBE4744.Monitoring.Operations
{
    class ConnectionListingOperation : ViewerOperation
    {
        protected override async Task Run()
        {
            IContingentEntry entry = ContingentManager.OpenContingent(Request.ContingentName);
            IContingentClientNode clientnode = await entry.GetNode();
            
            ContingentConnectionCollection list = new ContingentConnectionCollection();

            list.Connections =
                (from c in clientnode.Adapter.Connections
                    select ConvertConnection(c)).ToList();

            Results.Add(QUASADEX.Database.RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentConnectionResult)));
            Results.Add(list);
        }

        private ContingentConnectionResult ConvertConnection(BRIVOTEC.Network.Abstract.IConnector connector)
        {
            ContingentConnectionResult result = new ContingentConnectionResult();
            
            // RemoteEP may be null, which leaves EndPoint null; the serializer then omits that
            // property.
            result.EndPoint = connector.RemoteEP?.ToString();
            result.RemoteSAddress = connector.RemoteAddress.SAddress;
            
            return result;
        }
    }
}
