/*
 * Disabled is zero, so an unset disposition reads as disabled, and Active is 1.
 */
namespace BRIVOTEC.Security.Data
{
    public enum CertificateDisposition
    {
        Disabled = 0,
        Active
    }
}
