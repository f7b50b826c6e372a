using System;
using System.Collections.Generic;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class TypeSetTests
    {
        sealed class Inner : ITypeSet
        {
            public IEnumerable<Type> GetTypes() => new[] { typeof(int), typeof(string) };
        }

        sealed class Middle : ICompositeTypeSet
        {
            public IEnumerable<Type> GetAdditionalTypes() => new[] { typeof(Uri), typeof(int) };
            public IEnumerable<Type> GetTypes() => CompositeTypeSetHelper.GetAllTypes(this);
            public IEnumerable<ITypeSet> GetTypeSets() { yield return new Inner(); }
        }

        sealed class Outer : ICompositeTypeSet
        {
            public IEnumerable<Type> GetAdditionalTypes() => new[] { typeof(Guid), typeof(Guid) };
            public IEnumerable<Type> GetTypes() => CompositeTypeSetHelper.GetAllTypes(this);
            public IEnumerable<ITypeSet> GetTypeSets() { yield return new Middle(); yield return new Inner(); }
        }

        [Fact]
        public void ACompositeSetHoldsItsOwnTypesThenTheIncludedOnesEachOnce()
        {
            Assert.Equal(new[] { typeof(Guid), typeof(Uri), typeof(int), typeof(string) }, new Outer().GetTypes());
        }
    }
}
