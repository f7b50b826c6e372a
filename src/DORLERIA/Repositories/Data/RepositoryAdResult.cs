using System.Collections.Generic;
using DORLERIA.Publications.Data;

namespace DORLERIA.Repositories.Data {
    /// <summary>
    /// Plain data. None of the URI strings are parsed or checked here.
    /// </summary>
    public class RepositoryAdResult {
        public string DisplayName;
        public string Description;
        public string HomePageURI;
        public string LogoURI;
        public string RepositoryURI;

        /// <summary>If the result was parsed from an XML source result origin is set to the source adderss or URL.</summary>
        public string ResultOrigin;

        public List<ServiceDescriptor> Services;
    }
}
