namespace DORLERIA.Security
{
    public interface ICertificateEntry
    {
    }
}
