/*
 * Holds a set of consensus keys and, for each of the 256 bit positions, the sum of that bit over
 * all keys. Insert and Delete change the sums only when set membership actually changes, so
 * duplicate inserts or deletes of absent keys leave them as they are. Each change bumps the
 * version and drops the cached RoutingVector, which Routing rebuilds on demand from the version,
 * the key count and a copy of the sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Consensus.Data;
using Common;


namespace BRIVOTEC.Consensus
{
    class Urn
    {
        public const int NumberOfRoutingBits = 256;

        private readonly HashSet<ConsensusKey> _keys;

        private long[] _weights;
        private RoutingVector _vector;

        private long _version;

        public int Count => _keys.Count;
        public IEnumerable<ConsensusKey> Keys => _keys;

        public RoutingVector Routing => ValidateVector();

        public Urn()
        {
            _weights = new long[NumberOfRoutingBits];
            _keys = new HashSet<ConsensusKey>();
            _version = 0;
        }

        public bool Insert(ConsensusKey key)
        {
            bool result;
            if (result = _keys.Add(key))
            {
                Apply(+1, key);
            }

            return result;
        }

        public bool Delete(ConsensusKey key)
        {
            bool result;
            if (result = _keys.Remove(key))
            {
                Apply(-1, key);
            }

            return result;
        }

        private void Apply(int factor, ConsensusKey key)
        {
            for (int i = 0; i < NumberOfRoutingBits; ++i)
            {
                _weights[i] += factor * key.Bits[i];
            }
            _version += 1;
            InvalidateVector();
        }

        private void InvalidateVector()
        {
            _vector = null;
        }

        private RoutingVector ValidateVector()
        {
            if (_vector == null)
            {
                // ToArray copies the sums, so later inserts and deletes do not alter a vector that
                // has already been handed out.
                _vector = new RoutingVector(_version, _keys.Count, _weights.ToArray());
            }

            return _vector;
        }


    }

  
}
