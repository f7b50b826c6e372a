using System.Threading;

namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Static factory to generate debug/trace safe unique object ID values. Utilities
    /// events accounting and passthrough filtering.
    /// </summary>
    public class ObjectIDFactory
    {
        /// <summary>
        /// Ids start at 1 and increase process-wide without locking. After int.MaxValue they wrap
        /// around to negative values.
        /// </summary>
        private static int _seed = 0;
        public static int Allocate() { return Interlocked.Increment(ref _seed); }
    }
}
