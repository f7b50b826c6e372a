/*
 * Answers contingent-overview with one manifest row for the named contingent. When the manifest is
 * null nothing is added, so the reply carries no items.
 */
using System;
using System.Threading.Tasks;

using CUBE4744.Monitoring.Data;
using CUBE4744.Monitoring.Abstract;

using BRIVOTEC.Contingent;

namespace CUBE4744.Monitoring.Operations
{
    class ContingentOverviewOperation : ViewerOperation
    {
        protected override async Task Run()
        {
            IContingentEntry              entry = ContingentManager.OpenContingent(Request.ContingentName);
            IContingentManifest       manifest = await entry.GetManifestAsync();

            if (manifest != null)
            {
                Results.Add(ConvertManifest(manifest));
            }
        }

        private ContingentManifestResult ConvertManifest(IContingentManifest manifest)
        {
            ContingentManifestResult result = new ContingentManifestResult();

            result.ContingentName = manifest.ContingentName;
            // A manifest without a display name falls back to its contingent name; for example, a
            // null display name with contingent name alpha shows alpha.
            result.DisplayName = manifest.DisplayName ?? manifest.ContingentName;
            // MenuBuilder returns the same text whatever the row contains.
            result.Actions = new MenuBuilder().GetActions(result);

            return result;
        }
    }
}
