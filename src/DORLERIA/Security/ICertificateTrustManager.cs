namespace DORLERIA.Security
{
    public interface ICertificateTrustManager
    {
    }
}
