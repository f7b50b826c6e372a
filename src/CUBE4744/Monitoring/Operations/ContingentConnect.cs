using System.Threading.Tasks;

using CUBE4744.Monitoring.Abstract;

namespace CUBE4744.Monitoring.Operations
{
    class ContingentConnect : ViewerOperation
    {
        protected override Task Run()
        {
            IContingentEntry entry = ContingentManager.OpenContingent(Request.ContingentName);

            Results.Add(ConvertToStatusResult(entry));

            return Task.FromResult(0);
        }
    }
}
