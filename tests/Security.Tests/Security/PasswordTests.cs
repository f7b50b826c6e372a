using System;

using Common;

using Security.Methods.Passwords;
using Security.P4363;

using Xunit;

namespace Security.Tests.Security
{
    public class PasswordTests
    {
        [Fact]
        public void AKeySealedUnderAPasswordOpensWithItAndIsRefusedOnceThePasswordChanges()
        {
            var service = ProtectionManager.Instance.GetService("password");
            var keyid = "PW-" + Guid.NewGuid().ToString("N");
            var credential = new PasswordCredential { KeyIdentifier = keyid };
            credential.Password = PasswordFactory.Parse("password:open:sesame").GetPlainText(out var text) ? text : null;
            service.AddCredential(credential);
            try
            {
                var key = service.CreateKey();
                var cryptogram = service.GenerateKeyCryptogram(key, keyid.ToLower());
                var secret = service.Protect(key, new byte[] { 1, 2, 3 });

                Assert.Equal("open:sesame", credential.Password);
                Assert.Equal(new byte[] { 1, 2, 3 }, service.UnProtect(service.OpenKeyCryptogram(keyid, cryptogram), secret));

                credential.Password = "open:sesame!";
                Assert.ThrowsAny<Exception>(() => service.OpenKeyCryptogram(keyid, cryptogram));
                Assert.Null(service.OpenKeyCryptogram("PW-OTHER", cryptogram));
            }
            finally
            {
                service.RemoveCredential(credential);
            }
        }

        [Fact]
        public void AWildcardCredentialSealsAndOpensAKeyForAnyKeyIdentifier()
        {
            var service = ProtectionManager.Instance.GetService("password");
            var credential = new PasswordCredential { KeyIdentifier = "*" };
            credential.Password = "open:sesame";
            service.AddCredential(credential);
            try
            {
                var key = service.CreateKey();
                var cryptogram = service.GenerateKeyCryptogram(key, "PW-ANY");
                var secret = service.Protect(key, new byte[] { 1, 2, 3 });

                Assert.Equal(new byte[] { 1, 2, 3 }, service.UnProtect(service.OpenKeyCryptogram("PW-ANY", cryptogram), secret));
            }
            finally
            {
                service.RemoveCredential(credential);
            }
        }

        [Fact]
        public void AKeyFromAPasswordIsDerivedTheSameEachTimeAndIsNotItsPlainHash()
        {
            var key = new PlainTextPasswordDerivedKey("open:sesame").GetSymmetricKey();

            Assert.Equal(key, new PlainTextPasswordDerivedKey("open:sesame").GetSymmetricKey());
            Assert.NotEqual("open:sesame".ToSHA256(), key);
        }

        [Fact]
        public void AnUnknownPasswordSchemeIsRefused()
        {
            var ex = Assert.Throws<NotSupportedException>(() => PasswordFactory.Parse("pin:1234"));
            Assert.Contains("E4661-08", ex.Message);
        }
    }
}
