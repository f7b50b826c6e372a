/*
 * Chooses between reading quota status and acquiring quota; status is the zero default.
 */
namespace BRIVOTEC.Consensus.Data
{
    public enum QuotaInquiryAction
    {
        QuotaStatus = 0,
        QuotaAcquire = 1
    }
}
