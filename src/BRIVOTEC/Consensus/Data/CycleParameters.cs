using System;
using System.Collections.Generic;

using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Inputs for forming a cycle: target redundancy, an availability test, and nodes to include
    /// when available.
    /// </summary>
    internal class CycleParameters
    {

        public int Redundancy;

        /// <summary>
        /// A function to determine availability.
        /// </summary>
        public Func<NetworkAddress, bool> IsAvailable;

        /// <summary>
        /// The list of nodes that must be included in the cycle if they are available.
        /// </summary>
        public IEnumerable<NetworkAddress> RequiredNodes;

    }
}
