/*
 * Describes a contingent: its name, display name, endpoint strings, minimum and maximum
 * redundancy, and simulator configuration.
 */
using System.Collections.Generic;

namespace BRIVOTEC.Contingent {
    public interface IContingentManifest  {
        string ContingentName { get; }
        string DisplayName { get; }
        IEnumerable<string> EndPoints { get; }
        int MinimumRedundancy { get; }
        int MaximumRedundancy { get; }

        ContingentSimulatorConfiguration SimulatorConfiguration { get; }
    }
}
