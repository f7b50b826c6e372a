namespace DORLERIA.Security
{
    public interface ICertificateStore
    {
    }
}
