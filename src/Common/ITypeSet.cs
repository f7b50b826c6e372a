using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// A catalogue of types, e.g. the types a serialization realm or a component knows.
    /// </summary>
    public interface ITypeSet
    {
        IEnumerable<Type> GetTypes();
    }
}
