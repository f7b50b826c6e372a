/*
 * Builds a self-signed RSA certificate for the name in UPN. Create assembles a ToBeSigned with
 * subject and issuer CN=UPN, a serial number, the validity period and the extensions. It then
 * opens a persisted key container, signs, and attaches the private key through X509Certificate2.
 * The container name is derived from UPN unless KeyContainerName is given, so repeated calls with
 * one name reuse one key. The finished certificate is stored in Certificate as well as returned.
 */
using Common;
using Security.Interfaces;
using Security.Methods;
using Security.X500;
using Security.X509.Extensions;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    [ObjectFactory]
    public class X509CertificateBuilder : Interfaces.Certificates.IX509CertificateBuilder
    {
        public SignatureMethod Algorithm { get; set; }
        public IX509Certificate AuthorityCertificate { get; set; }
        public IX509Certificate Certificate { get; set; }
        public List<global::Serialization.BER.ObjectIdentifier> ExtendedKeyUsage { get; }
        public List<Interfaces.Certificates.ICertificateExtension> Extensions { get; }
        public bool IsServer { get; set; }
        public string KeyContainerName { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public int NumberOfBits { get; set; }
        public byte[] SerialNumber { get; set; }
        public string UPN { get; set; }

        public X509CertificateBuilder()
        {
            // Defaults are RSA with SHA-256, 2048-bit keys, the name localhost and a server
            // certificate, valid from today's UTC midnight for twenty years.
            Algorithm = new Methods.Signature.RSASHA256SignatureMethod();
            ExtendedKeyUsage = new List<global::Serialization.BER.ObjectIdentifier>();
            Extensions = new List<Interfaces.Certificates.ICertificateExtension>();
            NotBefore = GetDefaultDateTime();
            NumberOfBits = 2048;
            UPN = "localhost";
            IsServer = true;
            NotAfter = GetDefaultDateTime().AddYears(20);
        }

        public IX509Certificate Load(byte[] encoded)
        {
            return X50XCertificate.Load(encoded);
        }

        public IX509Certificate Create()
        {
            string keycontainername = KeyContainerName ?? DeriveKeyContainerName();

            var tbs = new ToBeSigned();
            tbs.Subject = DistinguishedName.Parse($"CN={UPN}");

            if (AuthorityCertificate != null)
            {
                tbs.Issuer = AuthorityCertificate.Subject;
                throw new NotImplementedException($"E2395-09: X509 certificate signer [{AuthorityCertificate}] not supported.");
            }
            else
            {
                // With no authority the certificate is self-signed: the issuer is the subject.
                tbs.Issuer = tbs.Subject;
            }

            // A caller-set serial is used as given; otherwise 16 random bytes are drawn.
            tbs.SerialNumber = SerialNumber ?? CreateSerialNumber();
            tbs.SignatureAlgorithm = Algorithm;
            tbs.NotBefore = NotBefore;
            tbs.NotAfter = NotAfter;

            Log.CreateDebug().WithHeader($"M2395-07: X509 name {UPN.Quote()} key container {KeyContainerName.To20String()}.").Submit();

            // Every certificate built here is marked as a CA with a path length of 1.
            tbs.Extensions.Add(new BasicConstraintsExtension
            {
                IsCA = true,
                PathLength = 1
            });

            var sanext = new SubjectAlternativeNameExtension();
            // The UPN is also listed as the single DNS name in the subject alternative names.
            sanext.Names.Add(new GeneralName(GeneralNameKind.dNSName, UPN));
            tbs.Extensions.Add(sanext);

            // The extended key usage extension is written only when ExtendedKeyUsage has entries.
            // With an empty list, IsServer adds nothing and no such extension appears.
            if (ExtendedKeyUsage.Any())
            {
                var ekuext = new ExtendedKeyUsageExtension();
                ekuext.AddRange(ExtendedKeyUsage);
                
                if (IsServer)
                    ekuext.Add(ObjectIdentifiers.EkuServerAuthentication);

                tbs.Extensions.Add(ekuext);
            }

            // Caller extensions follow the built-in ones, in list order, and are not checked
            // against them.
            foreach (var ext in Extensions)
                tbs.Extensions.Add(ext);

            BERNode tbsnode;

            // Each attempt opens the container again. After a refused key the container has been
            // dropped, so the next open makes a fresh key under the same name.
            for (int attempt = 1; ; attempt++)
            {
                using (RSACryptoServiceProvider rsa = OpenRSAKeyContainer(keycontainername))
                {
                    // The public key is taken from the key just opened, so the signature and the
                    // embedded key come from the same pair.
                    tbs.KeyInfo = PublicKeyInfo.CreateFromAlgorithm(rsa);
                    tbsnode = tbs.Sign(rsa);

                    X509Certificate2 certificate2 = new X509Certificate2(tbsnode.GetOuterBytes());
                    // CopyWithPrivateKey returns a new certificate; HasPrivateKey below tells
                    // whether the key was really attached.
                    certificate2 = certificate2.CopyWithPrivateKey(rsa);

                    if (certificate2.HasPrivateKey)
                    {
                        Certificate = X50XCertificate.Create(certificate2);
                        break;
                    }

                    // Mono hands the key to its native certificate as DER with the CRT values padded
                    // to the prime's length; a value with a leading zero byte is refused there, and
                    // CopyWithPrivateKey drops the key without a word (about one key in fifty). Such
                    // a key never makes a usable certificate here: its container is removed on
                    // Dispose and a new key is made.
                    Log.CreateWarning().WithHeader($"W2395-08: X509 name {UPN.Quote()}: the runtime refused the key of container {keycontainername.To20String()} (attempt {attempt}); a new key is made.").Submit();
                    // Turning persistence off makes Dispose, at the end of the using block, delete
                    // the container.
                    rsa.PersistKeyInCsp = false;
                    // At most eight attempts are made; the eighth refusal throws instead of
                    // looping on.
                    if (8 <= attempt)
                        throw new CryptographicException($"E2395-10: X509 name {UPN.Quote()}: no key could be attached to the certificate.");
                }
            }

            return Certificate;
        }

        protected virtual string DeriveKeyContainerName()
        {
            // Hashes a fixed text that holds UPN with ToSHA256 and encodes the result with
            // ToBase32, so one UPN always maps to the same container name.
            return $"quasadex:x509:FGWNSWP2GCFXZLK4BBAHODGQG2TZU5OS:{UPN}:container".ToSHA256().ToBase32();
        }

        protected virtual byte[] CreateSerialNumber()
        {
            byte[] random = new byte[16];
            RandomNumberGenerator.Create().GetBytes(random);
            return random;
        }

        private DateTime GetDefaultDateTime()
        {
            // NOTE: use UTC because time-zone is ignored!
            var now = DateTime.UtcNow;
            // Drops the time of day, so 15:42 UTC becomes 00:00 of the same UTC day; the result
            // has DateTimeKind.Unspecified.
            return new DateTime(now.Year, now.Month, now.Day);
        }

        private RSACryptoServiceProvider OpenRSAKeyContainer(string keyContainerName)
        {
            // Keys below 2048 bits are refused before any container is touched.
            if (NumberOfBits < 2048)
                throw new ArgumentException("E4663-03: RSA minimum key-size is 2048 bits.");

            CspParameters csp = new CspParameters();
            csp.KeyContainerName = keyContainerName;

            // If the named container already holds a key, that key is opened rather than a new one
            // being made.
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(NumberOfBits, csp);
            // Persisting keeps the key in the container after Dispose, so later builds with the
            // same name reuse it.
            provider.PersistKeyInCsp = true;

            return provider;
        }
    }
}
