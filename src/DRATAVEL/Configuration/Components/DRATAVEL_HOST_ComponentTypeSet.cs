using System;
using DRATAVEL.Jobs;
using DRATAVEL.Network;
using DRATAVEL.Security;

namespace DRATAVEL.Configuration.Components
{
    /// <summary>
    /// Lists the hosting types: web server, certificate validation and resolution, and job
    /// management.
    /// </summary>
    class DRATAVEL_HOST_ComponentTypeSet
    {
        #region Type Collection

        /// <summary>
        /// This is the effective type collection. Do not delete.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(DRATAVELWebServer),
            typeof(CubeGroupCertificateValidator),
            typeof(CubeHostCertificateResolver),
            typeof(CUBE4453JobManager),
            typeof(HostCertificateLoader), // CUBE5141.
        };
        #endregion
    }
}
