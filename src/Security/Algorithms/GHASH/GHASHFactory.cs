/*
 * Creates a GHASH root keyed with the given hash subkey bytes and returns it through the IGHASH
 * interface.
 */
using Security.Interfaces.Algorithms;

namespace Security.Algorithms.GHASH
{
    public static class GHASHFactory
    {
        public static IGHASH Create(byte[] k)
        {
            return new GHASHRoot(k);
        }
    }
}
