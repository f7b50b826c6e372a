using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class CompositeTypeSetHelper
    {
        /// <summary>
        /// The set's own types followed by the types of each included set (in turn composite ones
        /// expand theirs), each type once, in the order of its first occurrence.
        /// </summary>
        public static IEnumerable<Type> GetAllTypes(ICompositeTypeSet typeset)
        {
            var types = typeset.GetAdditionalTypes() ?? Enumerable.Empty<Type>();

            foreach (var included in typeset.GetTypeSets() ?? Enumerable.Empty<ITypeSet>())
            {
                types = types.Concat(included.GetTypes());
            }

            return types.Distinct().ToArray();
        }
    }
}
