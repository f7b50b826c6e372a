using DORLERIA.Converters;
using Xunit;

namespace Security.Tests.DORLERIA.Converters
{
    public class ConvertersTests
    {
        [Fact]
        public void UserNameSplitsIntoSignerNameAndKeyIdentifier()
        {
            var signer = QualifiedUserNameConverter.Parse("ann.smith/ABCDEF234567");
            Assert.Equal("ann.smith", signer.UserName);
            Assert.Equal("ABCDEF234567", signer.KeyIdentifier);

            signer = QualifiedUserNameConverter.Parse("anonymous");
            Assert.Equal("anonymous", signer.UserName);
            Assert.Null(signer.KeyIdentifier);
        }

        [Fact]
        public void ContentTypeFollowsTheExtension()
        {
            Assert.Equal("text/html", ContentTypeConverter.GetContentType("default.html"));
            Assert.Equal("application/octet-stream", ContentTypeConverter.GetContentType("data.unknownext"));
        }
    }
}
