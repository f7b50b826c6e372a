using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    public class AttachmentSignatureTests
    {
        static byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();

        /// <summary>
        /// A self-signed RSA test certificate with its key (PKCS #12, password "test"; the runtime
        /// has no certificate builder).
        /// </summary>
        const string TestPfx =
            "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcN"
            + "AQcBMBwGCiqGSIb3DQEMAQMwDgQIcu9mFIwpOAkCAggAgIIDaF0iTjKJZxYVbRvUMHN4HJ/qqq9rI6u35tvdns0FqeXXlmFI"
            + "myq4pOBaXCyefM2bD4O1KHcyaEhF6JfXVU5IRkqVOtAN107leYsmiRP9u4/Obg6IPi2aoFEtVnwPimzGCXMORgZV666u4BOR"
            + "7sxL+f8tHZibdBtMbnpvvWp1FuhOFIRoq9qGssQ8eq2QhQT4Hq6fwQ6xrObZa4kP7h+vqiax7vMLFrJ7xXMfZKjvnhSwrnJR"
            + "dtBNg/U0J7GMx3L2wr+Iq0UZfO1g0o9tqHOwzFeSbQi69tQeJacP6mtXTDG3SWFH5iuZJoAnFjuaf+aevN3+v3aEJSrUK5y7"
            + "83J3KIp5X7R9fRJrKd3kO9xKkucYQDQSeM6FYxPJPpVp5l41O0b4NUg8W9neNymJGTBedrq/3Usqli9w1FZlZnrXTzaCkOq9"
            + "cNugO2SWa4GK3uSA0n3JwjmPU9w/o/r5Up+go2t7DWqnszDmyuR1gGJd7WWdp1IooORUcQyIHIROajB8oIUK6yzcTxF9WdNp"
            + "EEdI5/j5CSLSa0kRXuLL3eQCMtV02KyAKIvvUHpImGSQ8rr3P8fQbt/iVuiUL/HmAM/MxUlr4PIwvOWKchwckWlOl1TscQ0s"
            + "jyX1Gytw8fmWPZccu+AC/KF2anHSdGu+06n0he2gqzHxinGMZ1RgWrvLIvS7m9fsUlCm7K4oZ/ExPu6mIYKcW2M/c38GuIhd"
            + "ejAaR+glossx4CpHbbpGHNWtqMO04fkzI+fxV+x5cX47V7Tc8xwXRy6RL9PrrVHYz3JMnERCN5fvOD4GmLEcfvRkSi38T2Oz"
            + "CR+VEMPMSNWcrJlQdiHWN5IMguy0ptUaaJWnZ5KXsLMgsi2rQc+aMpzIAtrV2wWLDtAKZG51Wa3ywu2urN9Qk9+FljjLDRsh"
            + "IKj/5JQQqqB3HlBS1Swwbiq2KiDvkklsIwkZLZ16XvCV9tlE00HOBEFGa/ZHbZ3ZNG1KI+nfjs8rDiTjpoZjYSGeMD8f+aJG"
            + "qSAl/vd8/HCzeiWH2u9su9gPmRu2uM0TLRmLZol3XBlcITyiv+eWOo1MGrfPwZpMonRG7kAVt3uMddoN3SnFqWhrgY8GnVqK"
            + "Tn/46fh8UynKMCEcyEnLJIuyZegfI31PRsct6V8dDZCRIFuzvxWtx8Gp0XH0MIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUq"
            + "MIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECC5da2vCwY6bAgIIAASCBMhE2L3ZyOyqOEz0F9OH"
            + "fWWiQ/XZbMvybLz/ucTzQdQkwA7R5RprlTJRmPRr/RshpBR2Y2VJIxwM9IojSEZLazFzCvkllsNlNTO/HjGM4pA7aYmtH0is"
            + "TQpwWSpgymIRJbcYxAfoCmGBTxeDUxn/CsL3wr8iYTDF+6jM4+hOG8Rzaj3hbZPQ6uVgfBmV0WMi/iFKK0fOUGo4Byh3cJ5Q"
            + "wbZy6jkdDrIBvOi+zPobhZ8NvtowyF9KEP8xO1ZnrYeyGJUU7rBkpzT7b3mGtmqu3W3SG4vVulkE+loPh9B+p27jAhwLxEJt"
            + "wXnRhVkFv+cygCSRfLtMQr/153yGNmnsk6aBvceEextNOMrNCP23EQciyg2/4riznV/MNRuw20seny8UOMor3LLUZWzprgvC"
            + "RNWNE1qFuLttIT7Bk7Va1Ul3FfQgglmZWFZ4Qp5LmbEBJr7hz3Ft08BrI/upblWVl4Ggy5544dNi/rPHNLqjEjkZdkmx2X/h"
            + "xFPh7wfnL/cgHTe/ClTjbgrIBws4/nUDHmmYlrJehJMSq3CXSrL2vDfjJnMNB+lJutj75VZdChjHfy1oh6ZpfEfWSn8wMQDw"
            + "JjI4Wsj2ARK7ZguwEcCev+gS77PfHnta/7gAQrh6hGUCbhZMrB/E9DKpByMdmTB0lxZpRNftiMqim8Fb7jj8ZsuwyBUWSx0m"
            + "QwenzzqpWQNAFa8gL1E/jJLGhOE8QVh0gG8T/mr0vGNHdNAl6flPGVVD7ZM7T4ijnrazEBBReo+4LKiPXfDLJzG1UQED4IgU"
            + "S3g6bqj5Ufk+fbPJVGUEz8LyBqB2CeVWwKEsVk/fTpvFvlx9oI13hiC3Mky/+s2P9c6WTv+a3iEbQijTw9+93Ldk7ssKa8jB"
            + "RLi6s2KZ5KNOKXen7Rkk8fzVOs/6mGFaO/iGfX5m1BYFmLXckc3qjvRMHxlsTbP73gx1gaCfBNaSSM+l7ocbZ+6mOS7067Kd"
            + "bJa8me2WhOW73za3S7E8J/4T1a3aErnzyIZwvfEsDC09ROslLn2FJzeDvTiBTGnZEvndsI56lwTntVvbvyTKH1gKv392MkVA"
            + "JYBb6wMmD7MigFZ5K3Ul0WyLRGpJbYFsEc5ZWfkb5FQN8FEGPc+dwTAW9QsDQZYvX9IKzatMcYgctLqyDzpZdb3jHBlsASDM"
            + "Bmq97BAFpbxfzDDnKSPMRD6kob47mp3ZwwgyV6uB3rrFPXuh3u+/QJSQ7UM7/xqLupz7HWsDkP1PTdJv5/cfKfwtNa7Gs4lB"
            + "uTEpAS5jT+e4szzneP1rRJIM/iMLjdy8iEv7RusU7e6+VimVb9XigK4PcuG1mbxeI4SObXTb215JwcTyrtcdjd5K8AfvrRwi"
            + "Ro+BI1QBrTYOmszh2lurR4EOVxo1hm2ArJFQ2z7XMrtAVQ6vAIATLYAZe+uOv4tNZWbWSckUtm6AQOqOeSqJ95hbCKSVJzTB"
            + "u8PdkxS7Lc7gYKhDZaMK3v+AJupkoB4bj4Yb/VV/8lOGu1Y3yHH90OwCs8xiIgTHyP6Gbk3C/hkAiydgmwQdL2pL/BE65183"
            + "zr2YTT+SUL70ZjNqP/pTatwUTfUWBNyZlFu6V9RNvcYzB+nqvs+RggW+nKqb2x31HNBt0mL9hWPDmvMxJTAjBgkqhkiG9w0B"
            + "CRUxFgQU4BYqxLlSRhgjvUzVSFRm69VXp3EwMTAhMAkGBSsOAwIaBQAEFDYyFm7KEk4EG98EvueLdJOFT5RzBAiIU+Rz91+9"
            + "oQICCAA=";

        internal static X509Certificate2 SelfSigned() => new X509Certificate2(Convert.FromBase64String(TestPfx), "test", X509KeyStorageFlags.Exportable);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignedAttachmentVerifiesAndAChangedOneIsRefused(bool timed)
        {
            var formatter = new AttachmentSignatureFormatter(new X509AttachmentSigner(SelfSigned()));
            var tbs = new AttachmentToBeSigned(Key(1), Key(2), "text/plain", "entry");
            var signer = new SignerReference { UserName = "user", KeyIdentifier = "MFRGGZDF" };
            var time = timed ? new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) : default(DateTime);

            var sig = formatter.ComputeSignature(signer, tbs, time);

            Assert.Equal(timed ? SignatureMethod.P4689 : SignatureMethod.Default, sig.Method);
            Assert.True(formatter.VerifySignature(tbs, sig));
            Assert.False(formatter.VerifySignature(new AttachmentToBeSigned(Key(1), Key(3), "text/plain", "entry"), sig));
            Assert.False(formatter.VerifySignature(new AttachmentToBeSigned(Key(1), Key(2), "text/plain", "other"), sig));
        }

        [Fact]
        public void MalformedKeysAreRefusedBeforeSigning()
        {
            var formatter = new AttachmentSignatureFormatter(new X509AttachmentSigner(SelfSigned()));
            var tbs = new AttachmentToBeSigned(new byte[5], Key(2), "text/plain", "entry");

            Assert.ThrowsAny<Exception>(() => formatter.ComputeSignature(new SignerReference { UserName = "user" }, tbs));
        }
    }
}
