/*
 * Provides a child accumulator that starts empty but takes its hash subkey H from the parent root
 * on every access.
 */
using Security.Interfaces.Algorithms;

namespace Security.Algorithms.GHASH
{
    /// <remarks>
    /// See NIST-38d/6.4
    /// </remarks>
    internal class GHASHChild : GHASHBase, IGHASHChild
    {
        private readonly GHASHRoot _parent;
        public override GF128Element H => _parent.H;
        public GHASHChild(GHASHRoot parent)
        {
            _parent = parent;
            Initialize();
        }
    }
}
