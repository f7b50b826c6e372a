/*
 * Abstract base for consensus errors; it only passes its message on to Exception.
 */
using System;

namespace BRIVOTEC.Consensus.Abstract
{
    internal abstract class ConsensusException : Exception
    {
        protected ConsensusException(string message)
            : base(message)
        {
        }
    }
}
