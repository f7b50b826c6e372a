/*
 * Answers node-listing by asking the named contingent's viewer for its node rows, then returns the
 * ContingentNodeResult descriptor followed by that collection.
 */
using System;
using System.Threading.Tasks;

using CUBE4744.Monitoring.Data;
using CUBE4744.Monitoring.Abstract;

namespace CUBE4744.Monitoring.Operations
{
    class NodeListingOperation : ViewerOperation
    {
        protected override async Task Run()
        {
            IContingentEntry      entry = ContingentManager.OpenContingent(Request.ContingentName);
            IContingentViewer    viewer = entry.Viewer;
            ContingentNodeCollection result = await viewer.GetContingentNodes();
  
            Results.Add(QUASADEX.Database.RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentNodeResult)));
            Results.Add(result);
        }
    }
}
