using BRIVOTEC.Network;


namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Serves to bind an address to a RoutingVector, for transport as a messaging parameter.
    /// </summary>
    public class RoutingRecord
    {
        /// <summary>
        /// The address to bind to.
        /// </summary>
        public NetworkAddress Address { get; }

        /// <summary>
        /// All a vector is, is a quotient and an array of weights.
        /// </summary>
        public RoutingVector Routing { get; }


        /// <summary>
        /// Creates a new routing record.
        /// </summary>
        /// <param name="candidate"></param>
        public RoutingRecord(Candidate candidate)
        {
            // The routing vector is shared by reference with the candidate, not copied.
            Address = candidate.Address;
            Routing = candidate.Routing;
        }
    }
}
