using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Security.Algorithms.GHASH;
using Security.Exceptions;
using Security.Protection;

using Xunit;

namespace Security.Tests.Security
{
    public class ProtectionTests
    {
        static byte[] Hex(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        static byte[] Ecb(byte[] key, byte[] block)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var e = aes.CreateEncryptor(key, new byte[16]))
                    return e.TransformFinalBlock(block, 0, 16);
            }
        }

        static byte[] Data(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7)).ToArray();

        static byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();

        [Fact]
        public void GhashGivesTheTagOfNistGcmTestCase4()
        {
            var key = Hex("feffe9928665731c6d6a8f9467308308");
            var j0 = Hex("cafebabefacedbaddecaf88800000001");
            var ghash = GHASHFactory.Create(Ecb(key, new byte[16]));

            ghash.WriteAuthenticationData(Hex("feedfacedeadbeeffeedfacedeadbeefabaddad2"));
            ghash.Write(Hex("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091"));

            Assert.Equal(Hex("5bc94fbc3221a5db94fae95ae7121a47"), ghash.ComputeTag(Ecb(key, j0)));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1000)]
        public void AesGcmProtectsAndUnprotects(int length)
        {
            var p = new AesGcmEncryption();
            p.SetKey(Key(1));
            var plain = Data(length);

            var protectedbytes = p.Protect(plain);

            Assert.Equal(16 + length + 16, protectedbytes.Length);
            Assert.Equal(plain, p.UnProtect(protectedbytes));
            Assert.NotEqual(protectedbytes, p.Protect(plain));

            // Read in odd pieces, the stream form gives the same.
            var output = new MemoryStream();
            using (var s = p.UnProtect(new MemoryStream(protectedbytes)))
            {
                var piece = new byte[7];
                int n;
                while ((n = s.Read(piece, 0, piece.Length)) > 0) output.Write(piece, 0, n);
            }
            Assert.Equal(plain, output.ToArray());
        }

        [Fact]
        public void AesGcmRefusesAWrongKeyATamperedByteAndATruncatedInput()
        {
            var p = new AesGcmEncryption();
            p.SetKey(Key(1));
            var protectedbytes = p.Protect(Data(100));

            var other = new AesGcmEncryption();
            other.SetKey(Key(2));
            Assert.Throws<SecuritySerializationException>(() => other.UnProtect(protectedbytes));

            protectedbytes[40] ^= 1;
            Assert.Throws<ProtectionException>(() => p.UnProtect(protectedbytes));
            protectedbytes[40] ^= 1;
            protectedbytes[protectedbytes.Length - 1] ^= 0x80;
            Assert.Throws<ProtectionException>(() => p.UnProtect(protectedbytes));

            Assert.Throws<SecuritySerializationException>(() => p.UnProtect(protectedbytes.Take(20).ToArray()));
        }

        [Fact]
        public void AesCbcHmacStreamFormIsTheMessageForm()
        {
            var p = new AesCbcHmacSha256Encryption();
            p.SetKey(Key(3));
            var plain = Data(20000);

            var streamed = new MemoryStream();
            p.Protect(new MemoryStream(plain)).CopyTo(streamed);

            Assert.Equal(plain, p.UnProtect(streamed.ToArray()));
            Assert.Equal(plain, ((MemoryStream)p.UnProtect(new MemoryStream(p.Protect(plain)))).ToArray());

            var tampered = streamed.ToArray();
            tampered[100] ^= 1;
            Assert.Throws<SecurityProtocolException>(() => p.UnProtect(tampered));
        }

        [Fact]
        public void Aes3424RefusesATamperedMessage()
        {
            var p = new Aes3424Protection();
            p.SetKey(Key(4));
            var protectedbytes = p.Protect(Data(50));

            Assert.Equal(Data(50), p.UnProtect(protectedbytes));
            protectedbytes[20] ^= 1;
            Assert.Throws<ProtectionException>(() => p.UnProtect(protectedbytes));
        }

        [Fact]
        public void Aes3056RefusesATamperedMessage()
        {
            var p = new Aes3056Protection();
            p.SetKey(Key(4));
            var protectedbytes = p.Protect(Data(50));

            Assert.Equal(Data(50), p.UnProtect(protectedbytes));
            protectedbytes[20] ^= 1;
            Assert.Throws<ProtectionException>(() => p.UnProtect(protectedbytes));
        }
    }
}
