using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class NameValidationTests
    {
        [Theory]
        [InlineData("mail.example.org", true)]
        [InlineData("localhost", false)]
        [InlineData("10.0.0.1", false)]
        [InlineData("-bad.example.org", false)]
        [InlineData(null, false)]
        public void HostNamesAreQualifiedDnsNames(string name, bool valid)
        {
            Assert.Equal(valid, NameValidation.ValidateHostName(name));
        }

        [Fact]
        public void NameKindsAreTellApart()
        {
            // UserNameValidator tries email, then host, then identifier.
            Assert.True(NameValidation.ValidateEmailName("jo.doe@example.org"));
            Assert.False(NameValidation.ValidateEmailName("jo@localhost"));
            Assert.True(NameValidation.IsQualifiedName("example.org"));
            Assert.False(NameValidation.IsQualifiedName("jo"));
            Assert.True(NameValidation.ValidateIdentifier("chat_2"));
            Assert.False(NameValidation.ValidateIdentifier("2chat"));
            Assert.True(NameValidation.ValidateDashedString("original-repository"));
            Assert.False(NameValidation.ValidateDashedString("original--repository"));
            Assert.True(NameValidation.ValidateBase32Identifier("ABZ27"));
            Assert.False(NameValidation.ValidateBase32Identifier("AB18"));
        }

        [Fact]
        public void DisplayAndFileNamesRejectTheirForbiddenCharacters()
        {
            Assert.True(NameValidation.ValidateDisplayName("Jörg Doe"));
            Assert.False(NameValidation.ValidateDisplayName("J. Doe"));
            Assert.True(NameValidation.ValidateFileName("My Notes.txt"));
            Assert.False(NameValidation.ValidateFileName(".."));
            Assert.False(NameValidation.ValidateFileName("a:b"));
            Assert.False(NameValidation.ValidateFileName(" a"));
        }
    }
}
