using System;
using System.IO;

using Security.Configuration;
using Security.Exceptions;
using Security.Interfaces.KeyStores;
using Security.KeyStores;

using Xunit;

namespace Security.Tests.Security
{
    public class KeyStoreTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "keystore-" + Guid.NewGuid().ToString("N"));

        public KeyStoreTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        IKeyStore Open(object password, bool outer = false)
        {
            var kp = new KeyStoreParameters(new DefaultLocalFileKeyStoreConfiguration())
            {
                Label = "device",
                Path = _dir,
                Password = password,
                EnableOuterProtection = outer,
            };
            return new KeyStoreFactory().CreateKeyStore(kp);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AKeyIsFoundAgainWithThePasswordAndRefusedWithAnother(bool outer)
        {
            Key created;
            using (var store = Open("secret", outer))
            {
                created = store.CreateStatic("device-key");
                Assert.Equal(created.ID, store.CreateStatic("device-key").ID);
            }
            Assert.True(File.Exists(Path.Combine(_dir, "device", "catalog.bin")));

            using (var store = Open("secret", outer))
            {
                var found = ((IKeyStoreLoad)store).OpenStatic("device-key");
                Assert.Equal(created.ID, found.ID);
                Assert.True(found.HasPrivate);
                Assert.Equal(store.DeriveSessionKey(created), store.DeriveSessionKey(found));
                Assert.Single(store.GetKeyInfos());
            }

            Assert.Throws<KeyStoreProtectionException>(() => Open("wrong", outer));
        }

        [Fact]
        public void KeysAgreeOnASecretAndSignaturesVerify()
        {
            using (var store = Open(null))
            {
                var a = store.CreateEphemeral();
                var b = store.CreateEphemeral();
                Assert.Equal(b.ID, ((IKeyStoreLoad)store).LoadKey(b.RawData).ID);

                Assert.Equal(store.CalculateSecret(a, b).ID, store.CalculateSecret(b, a).ID);

                var signer = (IDSASigner)store;
                signer.DSASign(new byte[] { 1, 2, 3 }, a, out var r, out var s);
                Assert.True(signer.DSAVerify(new byte[] { 1, 2, 3 }, a, r, s));
                Assert.False(signer.DSAVerify(new byte[] { 1, 2, 4 }, a, r, s));
            }
        }

        [Fact]
        public void ALabelTakenByAnotherKeyIsRefused()
        {
            using (var store = Open(null))
            {
                var a = store.CreateStatic("one");
                var b = store.CreateEphemeral();
                Assert.Throws<KeyStoreDuplicateLabelException>(() => ((IKeyStoreLoad)store).Save(b, "one"));
            }
        }
    }
}
