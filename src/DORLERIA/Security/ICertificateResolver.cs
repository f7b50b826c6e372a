namespace DORLERIA.Security
{
    public interface ICertificateResolver
    {
    }
}
