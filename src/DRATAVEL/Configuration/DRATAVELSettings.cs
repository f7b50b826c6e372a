using System;
using DRATAVEL.Configuration.Components;

namespace DRATAVEL.Configuration
{
    /// <summary>
    /// Constant default type references and content types shared by repository components.
    /// </summary>
    public class DRATAVELSettings
    {
        #region PublisherServiceTypeRef
        /// <summary>
        /// Default type reference for CUBE publisher services.
        /// </summary>
        public const string PublisherServiceTypeRef = "DRATAVEL.Publisher.AONCUBEPublisherService";
        #endregion

        #region RepositoryConfiguratorTypeRef
        /// <summary>
        /// Default type reference for repository configurators.
        /// </summary>
        public const string RepositoryConfiguratorTypeRef = "DRATAVEL.Setup.CUBE5003Configurator";
        #endregion

        #region CertificateServiceLocationDefault
        /// <summary>
        /// Default certificate service location used when none is configured.
        /// </summary>
        public const String CertificateServiceLocationDefault = "https://certs.example/ca4663/";
        #endregion

        #region HostVerificationContentType
        /// <summary>
        /// Default host verification content type.
        /// </summary>
        public const String HostVerificationContentType = "application/vnd.altatro.hvp";
        #endregion
    }
}
