using System.Threading.Tasks;

using CUBE4744.Monitoring.Abstract;

namespace CUBE4744.Monitoring.Operations
{
    class ContingentConnect : ViewerOperation
    {
        protected override async Task Run()
        {
            IContingentEntry entry = ContingentManager.OpenContingent(Request.ContingentName);

            // the entry's client node connects to the contingent's endpoints (once, shared with the other operations)
            await entry.GetNode();

            Data.ContingentStatusResult result = ConvertToStatusResult(entry);

            // Set only after GetNode completed without throwing; a failure leaves Results empty.
            result.IsConnected = true;

            Results.Add(result);
        }
    }
}
