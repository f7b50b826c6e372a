/*
 * Returns fixed actions-menu text for node and manifest rows; the argument selects the overload
 * and is never read.
 */
namespace CUBE4744.Monitoring
{
    class MenuBuilder
    {
        public string GetActions(CUBE4744.Monitoring.Data.ContingentNodeResult result)
        {
            return "Properties - Status";
        }

        public string GetActions(CUBE4744.Monitoring.Data.ContingentManifestResult result)
        {
            return "Properties - Refresh";
        }
        
    }
}
