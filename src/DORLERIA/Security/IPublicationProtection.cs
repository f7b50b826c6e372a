namespace DORLERIA.Security
{
    public interface IPublicationProtection
    {
    }
}
