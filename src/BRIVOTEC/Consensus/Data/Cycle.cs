/*
 * Orders candidates into a ring and resolves positions relative to a member. The constructor sorts
 * the candidates by OrderingKey once. The address-to-index map and the cycle identifier are built
 * lazily on first use from that sorted array, so both follow the sorted order. GetCandidate looks
 * up a member's index and steps around the ring with modular arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Consensus.Abstract;


namespace BRIVOTEC.Consensus.Data
{
    internal class Cycle : ICycle
    {


        private readonly Lazy<IReadOnlyDictionary<NetworkAddress, int>> _candidatemap;

        private readonly Lazy<CycleIdentifier> _cycleid;

        public CycleIdentifier ID => _cycleid.Value;


        public Candidate[] Candidates { get; }

        public int Length => Map.Count;

        protected IReadOnlyDictionary<NetworkAddress, int> Map => _candidatemap.Value;

        public NetworkAddress[] Members => Map.Keys.ToArray();


        public Cycle(IEnumerable<Candidate> candidates)
        {
            Candidates = candidates.OrderBy(c => c.OrderingKey).ToArray();


           _candidatemap = new Lazy<IReadOnlyDictionary<NetworkAddress, int>>(ValidateCandidateMap);

           _cycleid = new Lazy<CycleIdentifier>(ValidateCycleIdentifier);
        }


        public override string ToString() => string.Join(", ", Candidates.Cast<object>());

        private Dictionary<NetworkAddress, int> ValidateCandidateMap()
        {
            Dictionary<NetworkAddress, int> map = new Dictionary<NetworkAddress, int>();
            for (int i = 0; i < Candidates.Length; i++)
            {
                // Dictionary.Add throws on a duplicate key, so two candidates with the same
                // address make the first Map access throw.
                map.Add(Candidates[i].Address, i);
            }
            return map;
        }

        private CycleIdentifier ValidateCycleIdentifier()
        {
            return new CycleIdentifier(Candidates.Select(c => c.Address));
        }

       public bool Contains(NetworkAddress address) => Map.ContainsKey(address);

       public Candidate GetCandidate(NetworkAddress self, int position)
       {
            if (!Map.TryGetValue(self, out int value))
                throw new AddressNotInCycleException("E3939-03: address not in cycle.");

            Candidate candidate = Candidates[ModAdd(value, position, Map.Count)];
            return candidate;
       }


        /// <summary>
        /// Adding n before the modulo keeps the result in range for offsets down to -n. For
        /// example, with a=0, b=-1 and n=4, (0-1+4)%4 = 3, which is the last candidate.
        /// </summary>
        private int ModAdd(int a, int b, int n)
        {
            return ((a + b) + n) % n;
        }

    }
}
