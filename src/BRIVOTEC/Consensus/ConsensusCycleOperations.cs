/*
 * Builds consensus cycles from a routing table. Propose walks the candidates returned for a key
 * and keeps enough available members to meet the redundancy, plus tied and required ones.
 * GetCandidate turns a routing vector and key into a candidate's score and plane position.
 * ToDebugString renders one text line per cycle candidate.
 */
using BRIVOTEC.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
    using BRIVOTEC.Consensus.Abstract;
    using BRIVOTEC.Consensus.Data;
    using BRIVOTEC.Consensus.Exceptions;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines organization of grid of <see cref="NetworkAddress" /> entries.
    /// </summary>
    internal static class ConsensusCycleOperations
    {
        /// <summary>
        /// Floor for redundancy in Propose; a smaller parameters.Redundancy is raised to this
        /// value.
        /// </summary>
        public const int MinimumNumberOfMembers = 3;
        /// <summary>
        /// Converts to debugstring.
        /// </summary>
        /// <param name="cycle">The cycle.</param>
        /// <param name="check">The check.</param>
        /// <param name="getcycle">The cycle lookup.</param>
        public static string ToDebugString(
            this ICycle cycle,
            Func<NetworkAddress, bool> check = null,
            Func<NetworkAddress, CycleIdentifier> getcycle = null
        )
        {
            // The defaults mark no candidate with "*" and leave the trailing cycle column empty.
            check = check ?? ((u) => false);
            getcycle = getcycle ?? ((u) => null);
            return string.Join(
                "\n",
                cycle.Candidates.Select(
                    c=>
                    "o) " + c.Address?.ToString() + " "
                    + (check(c.Address) ? "*" : " ") + " "
                    + c.Routing.Version.ToString("G4") + " "
                    + c.Score.ToString("0.000000").PadLeft(20) + " "
                    + c.X.ToString("0.000000").PadLeft(20) + " "
                    + c.Y.ToString("0.000000").PadLeft(20) + " "
                    + c.Angle.ToString("0.00").PadLeft(16) + " "
                    + getcycle(c.Address)?.ToString()
                )
            );
        }

        /// <summary>
        /// Proposes the specified contingent.
        /// </summary>
        /// <param name="routing">Routing contingent.</param>
        /// <returns></returns>
        /// <exception cref="Exceptions.InsufficientCandidatesException">E3939-01: consensus number of candidates insufficient.</exception>
        public static ICycle Propose(IContingentRoutingTable routing, ConsensusKey key, CycleParameters parameters)
        {
            ICycle retval;
            double cutoffscore = double.MaxValue;
            var cycle = new List<Candidate>();
            var requiredandrevoked = new HashSet<NetworkAddress>(parameters.RequiredNodes ?? new NetworkAddress[0]);
            var healthy = new HashSet<NetworkAddress>();
            var redundancy = Math.Max(MinimumNumberOfMembers, parameters.Redundancy);
            var isavailable = parameters.IsAvailable ?? (a => true);
            foreach (var c in routing.GetCandidates(key))
            {
                // Candidates are admitted until redundancy available members are counted, and each
                // admission updates the cutoff. After that, only a score equal to the last cutoff
                // or an address in RequiredNodes gets in. Example with redundancy 3, all
                // available, scores 9, 8, 7, 7, 6: the first three fill the quota with cutoff 7,
                // the second 7 ties, and 6 is skipped unless required.
                if ((healthy.Count < redundancy) || (c.Score == cutoffscore))
                {
                    cutoffscore = c.Score;
                }
                else if (!requiredandrevoked.Contains(c.Address))
                {
                    continue;
                }
                cycle.Add(c);
                // Unavailable candidates still join the cycle but do not count toward the quota,
                // so admission by count continues past them.
                if (isavailable(c.Address))
                {
                    healthy.Add(c.Address);
                }
            }
            // Only available members count here; unavailable ones added to the cycle do not help
            // reach the redundancy.
            if (healthy.Count < redundancy)
            {
                throw new InsufficientCandidatesException("E3939-01: consensus number of candidates insufficient (" + healthy.Count + "/" + redundancy + ").");
            }
            retval = new Cycle(cycle);
            return retval;
        }

        public static Candidate GetCandidate(NetworkAddress address, RoutingVector routing, ConsensusKey key)
        {
            int j;
            var saxisanglevalue = new long[3];
            var weights = routing.Weights;
            var n = weights.Length;
            var retval = new Candidate();
            retval.Address = address;
            retval.Routing = routing;
            retval.Key = key;
            var qn = routing.Quotient * n;
            for (j = 0; j < n; j++)
            {
                // Each term is a weight times the matching key bit; all three sums use the same
                // terms and differ only in sign.
                var wk = (weights[j] * key.Bits[j]);
                saxisanglevalue[0] += wk;

                // The signs split the weight indices into quarters: for n = 4, x uses +,+,-,- and
                // y uses +,-,-,+, so each weighted bit pushes the point toward one corner.
                int xsign = ((j < (n / 2)) ? 1 : -1);
                saxisanglevalue[1] += xsign * wk;
                int ysign = (((n / 4 <= j) & (j < 3 * n / 4)) ? -1 : 1);
                saxisanglevalue[2] += ysign * wk;
            }
            // All three sums are scaled by Quotient times the number of weights.
            retval.Score = ((double)saxisanglevalue[0] / qn);
            retval.X = ((double)saxisanglevalue[1] / qn);
            retval.Y = ((double)saxisanglevalue[2] / qn);
            retval.Angle = ComputeAngle(retval.X, retval.Y);
            return retval;
        }

        /// <summary>
        /// Computes the angle.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        private static double ComputeAngle(double x, double y)
        {
            // Atan2 returns -π..π, and adding π and scaling gives degrees from 0 to 360, so (1, 0)
            // maps to 180 and (-1, 0) maps to 360.
            return 360 * (Math.PI + Math.Atan2(y, x)) / (2 * Math.PI);
        }
    }
}
