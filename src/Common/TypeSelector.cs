using System;

namespace Common
{
    /// <summary>
    /// A filter on types; see <see cref="TypeSelectorFactory"/>.
    /// </summary>
    public delegate bool TypeSelector(Type type);
}
