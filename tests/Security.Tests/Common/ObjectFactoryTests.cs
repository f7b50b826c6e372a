using Common;
using Common.Exceptions;

using Xunit;

namespace Security.Tests.Common
{
    public class ObjectFactoryTests
    {
        [ObjectFactory] public interface IGreeter { }
        public class PlainGreeter : IGreeter { }
        [ObjectFactory(importance: 100)] public class ImportantGreeter : IGreeter { }

        [ObjectFactory] public interface ICounter { }
        [ObjectFactory(ObjectFactoryMode.SingletonInstance)] public class Counter : ICounter { }

        [ObjectFactory] public interface IAmbiguous { }
        public class FirstCandidate : IAmbiguous { }
        public class SecondCandidate : IAmbiguous { }

        static ObjectFactoryTests()
        {
            ObjectFactorySetup.LoadAssembly(typeof(ObjectFactoryTests).Assembly);
            ObjectFactorySetup.Install();
        }

        [Fact]
        public void TheMoreImportantImplementationIsElected()
        {
            var a = ObjectFactory.GetService<IGreeter>();

            Assert.IsType<ImportantGreeter>(a);
            Assert.NotSame(a, ObjectFactory.GetService<IGreeter>());
        }

        [Fact]
        public void ASingletonIsSharedAndAnAmbiguousInterfaceIsNotRegistered()
        {
            Assert.Same(ObjectFactory.GetService<ICounter>(), ObjectFactory.GetService<ICounter>());

            Assert.Null(ObjectFactory.GetService(typeof(IAmbiguous)));
            Assert.Throws<ObjectFactoryException>(() => ObjectFactory.GetService<IAmbiguous>());
        }
    }
}
