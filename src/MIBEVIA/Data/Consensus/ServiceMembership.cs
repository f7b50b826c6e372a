/*
 * Consensus attachment that carries a membership certificate as raw bytes.
 */
using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Consensus
{
    public class ServiceMembership : ConsensusAttachment
    {
        public byte[] CertificateData;
    }
}
