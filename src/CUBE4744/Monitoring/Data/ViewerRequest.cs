/*
 * POST body: Action selects the operation and ContingentName names the contingent it targets.
 */
using System;

namespace CUBE4744.Monitoring.Data
{
    public class ViewerRequest
    {
        public string Action;

        public string ContingentName;
    }
}
