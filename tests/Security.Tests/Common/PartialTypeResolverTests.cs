using Common;
using Common.Exceptions;

using Xunit;

namespace Security.Tests.Common
{
    public class PartialTypeResolverTests
    {
        [Fact]
        public void ATypeIsFoundByTheSuffixOfItsNameAndANestedOneAfterAPlus()
        {
            Assert.Equal(typeof(TimerScheduler), PartialTypeResolver.Resolve("Common.TimerScheduler"));
            Assert.Equal(typeof(ObjectFactoryTests.IGreeter), PartialTypeResolver.Resolve("ObjectFactoryTests+IGreeter"));
            Assert.Throws<TypeResolverException>(() => PartialTypeResolver.Resolve("NoSuchTypeAnywhere4711"));
        }
    }
}
