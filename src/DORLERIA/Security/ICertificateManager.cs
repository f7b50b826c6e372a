namespace DORLERIA.Security
{
    public interface ICertificateManager
    {
    }
}
