namespace DORLERIA.Security
{
    public interface ICertificateCache
    {
    }
}
