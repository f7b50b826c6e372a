using System;
using System.IO;
using System.Threading.Tasks;

using Common;

using DORLERIA.Configuration;
using DORLERIA.Manifest;

using Security.Context;

namespace DORLERIA.Security
{
    /// <summary>
    /// Loads the certificate a user manifest carries (<see cref="DORLERIAConfiguration.ManifestCertificateChainFileName"/>
    /// for a CA-issued user, else <see cref="DORLERIAConfiguration.ManifestCertificateFileName"/>) and registers it
    /// with the workspace's certificates once it is accepted.
    /// </summary>
    public static class DORLERIACertificateLoader
    {
        /// <summary>
        /// The certificate must name the user the manifest is for (its "UPN"); <paramref name="repository"/>, when
        /// given, is remembered on the context as the repository the user was found in.
        /// </summary>
        public static async Task<ISecurityContext> LoadCertificate(ICollectionManager collections, IManifestEntry mentry, IRepositoryLocator repository = null)
        {
            if (collections == null)
            {
                throw new ArgumentNullException(nameof(collections));
            }

            if (mentry == null)
            {
                throw new ArgumentNullException(nameof(mentry));
            }

            await mentry.IsReady();

            IPublicationManifest manifest = mentry.Manifest ?? throw new FileNotFoundException("E4514-23: manifest " + mentry.Path.ToRootedPath().Quote() + " was not found.");

            byte[] content = await mentry.ReadFileContent(DORLERIAConfiguration.ManifestCertificateChainFileName)
                ?? await mentry.ReadFileContent(DORLERIAConfiguration.ManifestCertificateFileName)
                ?? throw new FileNotFoundException("E4514-24: manifest " + mentry.Path.ToRootedPath().Quote() + " holds no certificate.");

            ISecurityContext result;
            using (MemoryStream ms = new MemoryStream(content))
            {
                result = collections.Protection.Load(ms);
            }

            string upn = manifest.GetPropertyText("UPN");
            if (upn != null && upn != result.UserName)
            {
                throw new ApplicationException("E4514-25: certificate " + result.UserName.Quote() + " does not match manifest user " + upn.Quote() + ".");
            }

            result = collections.Certificates.RegisterContext(result);

            if (repository != null)
            {
                result.SetAttribute("original-repository", repository);
            }

            return result;
        }
    }
}
