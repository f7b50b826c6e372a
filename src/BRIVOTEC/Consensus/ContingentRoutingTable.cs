/*
 * Keeps the latest known routing vector per network address and ranks the stored routes as
 * consensus candidates for a given key. Routes enter only through UpdateRoute, which keeps the
 * highest version seen for each address. GetCandidates and GetRoute read the same dictionary.
 * Trace is gated by Verbose, which is always false, so route changes are not logged.
 */
using BRIVOTEC.Network;

using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus
{
    /********************************************************************************************************/
    // What it does: Holds the contingent routing table logic.
    internal class ContingentRoutingTable : IContingentRoutingTable
    /********************************************************************************************************/
    {
        /****************************************************************************************************/
        // What it does: Holds the routes logic.
        /****************************************************************************************************/
        private readonly Dictionary<NetworkAddress, RoutingVector> _routes;

        /****************************************************************************************************/
        // What it does: Holds the tag logic.
        public string Tag;
        /****************************************************************************************************/

        public IEnumerable<NetworkAddress> Addresses
        {
            get
            {
                // Returns a new list of the current keys, so later route changes do not alter a
                // snapshot already handed out.
                return _routes.Keys.ToList();
            }
        }

        public int NumberOfRoutes
        {
            get
            {
                return _routes.Count;
            }
        }

        public ContingentRoutingTable()
        {
            _routes = new Dictionary<NetworkAddress, RoutingVector>();
        }

        /****************************************************************************************************/
        // What it does: Handles the verbose operation.
        /****************************************************************************************************/
        protected bool Verbose
        {
            get
            {
                return false;
            }
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        /****************************************************************************************************/
        // What it does: Handles the trace operation.
        /****************************************************************************************************/
        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            { Log.Create(LogSeverity.network).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit(); }
        }

        public bool UpdateRoute(NetworkAddress address, RoutingVector route)
        {
            bool modified = false;

            RoutingVector current;

            bool hasRoute = _routes.TryGetValue(address, out current);

            // A stored route is replaced only by a strictly higher version. Example: with version
            // 5 stored, an incoming 5 leaves it and returns false, while an incoming 6 replaces it
            // and returns true.
            bool haveNewerRoute = hasRoute ? current.Version < route.Version : false;

            if (!hasRoute || haveNewerRoute)
            {
                _routes[address] = route;
                modified = true;
                // Reports inserted for a new address and updated for a replaced route, since
                // haveNewerRoute is false whenever no route existed.
                Trace(Verbose, "M4735-14: CRT route " + address + " " + (!haveNewerRoute ? "inserted" : "updated") + " (" + _routes.Count + ").");
            }

            return modified;
        }

        public IEnumerable<Candidate> GetCandidates(ConsensusKey key)
        {
            List<Candidate> candidates = new List<Candidate>();

            foreach (KeyValuePair<NetworkAddress, RoutingVector> entry in _routes)
            {
                // Every stored route yields one candidate, scored by ConsensusCycleOperations
                // against the key; an empty table gives an empty sequence.
                candidates.Add(ConsensusCycleOperations.GetCandidate(entry.Key, entry.Value, key));
            }

            // Highest score first; OrderByDescending is stable, so equal scores keep the
            // dictionary's enumeration order.
            candidates = candidates.OrderByDescending(e => e.Score).ToList();

            IEnumerable<Candidate> rc = candidates;
            return rc;
        }

        /***************************************************************************************************/
        // 
        // Gets the route used by this network consensus node.
        // 
        /***************************************************************************************************/
        public RoutingVector GetRoute(NetworkAddress address)
        {
            RoutingVector rv;
            // TryGetValue leaves rv at its default for an unknown address, so callers get null,
            // which the monitor debug rendering tests for when printing the route flag.
            _routes.TryGetValue(address, out rv);
            return rv;
        }
    }
}
