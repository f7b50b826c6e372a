/*
 * Failure reasons stored as int, with NodeUnavailable as the zero default.
 */
namespace BRIVOTEC.Consensus.Data
{
    public enum FailureReasonCode : int
    {
        NodeUnavailable = 0,
        NodeDisabled = 1,
        CertificateRejected = 2
    }
}
