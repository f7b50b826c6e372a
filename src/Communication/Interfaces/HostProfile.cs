using System;

namespace Communication.Interfaces
{
    /// <summary>
    /// This class lists properties of external entities, specifically information
    /// needed in order to integrate external entities with the physical Internet.
    /// </summary>
    public class HostProfile
    {
        public string HostName { get; set; }

        public string ExternalURL { get; set; }

        public Uri SiteLocation { get; set; }

        public HostProfile()
        {}

        public HostProfile(string hostname, bool secure = false) : this()
        {
            HostName = hostname;
            var scheme = secure ? "https:" : "http:";
            ExternalURL = scheme + "//" + hostname + "/";
        }
    }
}
