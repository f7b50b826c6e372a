using System;
using MIBEVIA.Data.Services;

namespace MIBEVIA.Data.Network
{
    /// <summary>
    /// The scheme's answer to a registration; Error holds why a response could not be read.
    /// </summary>
    public class ServiceRegistrationResponse
    {
        public ServiceDisposition Disposition;
        public DateTime ExpirationTime;
        public Exception Error;
    }
}
