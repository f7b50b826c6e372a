using Common;
using Security.Configuration;
using Security.Exceptions;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.X509;
using Security.X509.Extensions;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Xunit;

namespace Security.Tests.Security
{
    public class CertificateTests
    {
        static IKeyStore Volatile(string label) =>
            new KeyStoreFactory().CreateKeyStore(new KeyStoreParameters(new DefaultVolatileKeyStoreConfiguration()) { Label = label });

        [Fact]
        public void ASelfSignedEcicCertificateIsReadBackAndVerifiedElsewhere()
        {
            byte[] encoded;
            Key key;
            using (var store = Volatile("device"))
            {
                key = store.CreateStatic("device-key");
                var cert = (IECICertificate)CertificateFactory.CreateSelfSignedECICertificate(store, key, "host-1");
                Assert.Equal("host-1", cert.UPN);
                Assert.Equal(key.ID.ToBase32(), cert.KeyID);
                encoded = cert.GetBytes();
            }

            using (var other = Volatile("verifier"))
            {
                var read = (IECICertificateTemplate)CertificateFactory.LoadCertificate(encoded);
                var chain = read.Validate(other);
                Assert.Equal(key.ID, chain[0].ID);
                Assert.Equal("host-1", read.UPN);
                Assert.Equal(encoded, read.GetBytes());
            }
        }

        [Fact]
        public void ATamperedOrTruncatedEcicCertificateIsRefused()
        {
            using (var store = Volatile("device"))
            {
                var key = store.CreateStatic("device-key");
                var encoded = CertificateFactory.CreateSelfSignedECICertificate(store, key, "host-1").GetBytes();

                var tampered = (byte[])encoded.Clone();
                tampered[System.Array.IndexOf(tampered, (byte)'h')] = (byte)'g';
                Assert.Throws<SecurityValidationException>(() => CertificateFactory.LoadCertificate(tampered).Validate(store));

                var truncated = new byte[encoded.Length - 3];
                System.Array.Copy(encoded, truncated, truncated.Length);
                Assert.Throws<CertificateFormatException>(() => CertificateFactory.LoadCertificate(truncated));
            }
        }

        [Fact]
        public void AVersion1X509CertificateIsLoadedWithItsPublicKey()
        {
            var cert = X50XCertificate.Create(new X509Certificate2(System.Convert.FromBase64String(
                "MIIBGDCBwwIUIT6/UHLL4JDLZavsdoQreodLYKgwDQYJKoZIhvcNAQELBQAwDTELMAkGA1UEAwwCdjEwIBcNMjYxMjE0MTUwOTM2WhgPMjEyNjExMjAxNTA5MzZaMA0xCzAJBgNVBAMMAnYxMFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBAL0pY1rt7fZpa5qHfcyvDUiFQ42GwWXGegofkHLdDmhr6Lpxb+nYA8ohnVIMbKiL8Axlrzb9HgeTwDSbpvvBz+ECAwEAATANBgkqhkiG9w0BAQsFAANBAEh4NL0nIlLELz9S1XmOIwrqEt2a4xOYQ85KnBni9DrrXA9eqblaWxk8IDmu4rd5zhg7AQiM51pHP2PQYQlV+k4=")));
            Assert.IsType<RSAPublicKeyInfo>(cert.KeyInfo);
        }

        [Fact]
        public void CrlDistributionPointsNamingAnEmailOrAnX400AddressAreRead()
        {
            var native = new X509Certificate2(System.Convert.FromBase64String(
                "MIIBczCCAR2gAwIBAgIUbx/YMz8gujaPqbIK2sT0n0mjzGcwDQYJKoZIhvcNAQELBQAwDTELMAkGA1UEAwwCZTEwIBcNMjYxMjE3MTczMTQ0WhgPMjEyNjExMjMxNzMxNDRaMA0xCzAJBgNVBAMMAmUxMFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBANI6Q/quemuVmG/UFNhffqK4OLNVso4+0PhLgDPIdv4rFfO7Qs5n9M1SplzgdQWz6q/Qo2w5IZ9P8grBOCdLlkUCAwEAAaNTMFEwMAYDVR0fBCkwJzAVoBOgEYEPY3JsQGV4YW1wbGUuY29tMA6gDKAKowgwBmEEEwJOTDAdBgNVHQ4EFgQUBvWMo+JVblE9qPQZ31RZXC4YY48wDQYJKoZIhvcNAQELBQADQQA1tyRpE0ifLLyGwlAd9j/N6xBo967jNPclEEr/8yRzJhUplQjAYJ6UIhQxGAh5HO5eAtktmqmLz2bf1YAnocxE"));
            var points = X50XCertificate.Create(native).Extensions.OfType<CRLDistributionPointsExtension>().Single();
            Assert.Equal("crl@example.com", points.Points[0].Name.ToString());
            // The X.400 address of the second point is kept as read, so the extension writes back its own bytes.
            Assert.Equal(native.Extensions["2.5.29.31"].RawData, points.RawData);
        }
    }
}
