/*
 * Exception types for consensus and data-access failures. Two derive from ConsensusException and
 * two from Exception directly, so a handler that catches ConsensusException will not see
 * bad-certificate or database-accessor failures.
 */
using System;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Consensus.Exceptions
{
    internal class AddressNotInCycleException : ConsensusException
    {
        public AddressNotInCycleException(string message) : base(message) { }
    }

    internal class BadCertificateException : Exception
    {
        public BadCertificateException(string message) : base(message) { }
    }
    internal class DatabaseAccessorException:Exception
    {
        public DatabaseAccessorException(string message,Exception inner):base(message,inner) { }
    }
    internal class InsufficientCandidatesException : ConsensusException
    {
        public InsufficientCandidatesException(string message) : base(message) { }
    }
}
