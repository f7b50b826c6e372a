using System;

namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Routing has the quotient and the array of weights for the associated subject.
    /// </summary>
    public class RoutingVector
    {
        /// <summary>
        /// The weights array is stored as given, so later changes by the caller remain visible
        /// here.
        /// </summary>
        public long Quotient { get; }

        public long Version { get; }

        /// <summary>
        /// The routing weights.
        /// </summary>
        public long[] Weights { get; }

        /// <summary>
        /// Creates a new routing vector with the given version and weights.
        /// </summary>
        /// <param name="version"></param>
        /// <param name="quotient"></param>
        /// <param name="weights"></param>
        public RoutingVector(long version, long quotient, long[] weights)
        {
            Quotient = quotient;
            Version = version;
            Weights = weights;
        }
    }
}
