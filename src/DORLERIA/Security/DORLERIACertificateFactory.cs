using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Common;

using DORLERIA.Security.Data;

using Security.P4661;
using Security.X509;

using Serialization.BER;

namespace DORLERIA.Security
{
    /// <summary>
    /// Creates a new user credential: an RSA key and a self-signed certificate for the common name, naming the
    /// user's repository, saved as a PFX file or into the platform store as the parameters say.
    /// </summary>
    public static class DORLERIACertificateFactory
    {
        public static SecurityStatusResult CreateCredential(CredentialParameters p)
        {
            if (p == null)
                throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrWhiteSpace(p.Name))
                throw new ArgumentException("E4831-03: common name required.");
            if (p.Algorithm != null && !p.Algorithm.Equals("RSA", StringComparison.InvariantCultureIgnoreCase))
                throw new NotSupportedException("E4831-04: key algorithm " + p.Algorithm.Quote() + " was not supported.");

            X509Certificate2 cert = CreateCertificate(p);
            if (p.UseStore)
            {
                SaveToStore(cert, p);
            }
            else
            {
                SaveToFile(cert, p);
            }

            SecurityStatusResult result = new SecurityStatusResult();
            result.KeyID = cert.GetKeyIdentifier().ToBase32();
            result.UserName = p.Name;
            result.RepositoryURI = cert.GetRepositoryURIs().FirstOrDefault();
            result.HasPrivateKey = cert.HasPrivateKey;
            result.CertHashString = cert.GetCertHashString();
            return result;
        }

        /// <summary>
        /// Built by the project's own X.509 builder (a self-signed certificate for the name, RSA key of the requested
        /// size), with the repository named in the P4661 extension.
        /// </summary>
        private static X509Certificate2 CreateCertificate(CredentialParameters p)
        {
            var builder = new X509CertificateBuilder();
            builder.UPN = p.Name;
            builder.IsServer = false;
            if (0 < p.NumberOfBits)
                builder.NumberOfBits = p.NumberOfBits;
            foreach (string usage in p.ExtendedKeyUsage ?? new string[0])
                builder.ExtendedKeyUsage.Add(ObjectIdentifier.Parse(usage));
            if (!string.IsNullOrEmpty(p.RepositoryURI))
                builder.Extensions.Add(new P4661CertificateExtension(null, new string[] { p.RepositoryURI }));

            var created = (X50XCertificate)builder.Create();
            // A round trip through PKCS#12 makes the key exportable, so the credential can be saved.
            return created.Native.ReloadWithPrivateKey(true);
        }

        private static string GetPassword(CredentialParameters p)
        {
            string password = null;
            if (p.Password == null || !p.Password.GetPlainText(out password))
                throw new NotSupportedException("E4661-11: password unavailable.");
            return password;
        }

        private static void SaveToFile(X509Certificate2 cert, CredentialParameters p)
        {
            string filename = PfxProtectionService.DerivePfxFileName(p);
            if (File.Exists(filename) && !p.OverwriteExisting)
                throw new IOException("E4831-05: credential file " + filename.Quote() + " exists.");

            byte[] data = cert.Export(X509ContentType.Pfx, GetPassword(p));
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            File.WriteAllBytes(filename, data);
        }

        private static void SaveToStore(X509Certificate2 cert, CredentialParameters p)
        {
            StoreLocation location = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            using (X509Store store = new X509Store(p.StoreName ?? "MY", location))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }
    }
}
