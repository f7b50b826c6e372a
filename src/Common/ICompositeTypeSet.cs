using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// A type set made of its own types plus the types of other sets; its
    /// <see cref="ITypeSet.GetTypes"/> usually returns <see cref="CompositeTypeSetHelper.GetAllTypes"/>.
    /// </summary>
    public interface ICompositeTypeSet : ITypeSet
    {
        /// <summary>
        /// The set's own types, without those of the included sets.
        /// </summary>
        IEnumerable<Type> GetAdditionalTypes();

        /// <summary>
        /// The included sets.
        /// </summary>
        IEnumerable<ITypeSet> GetTypeSets();
    }
}
