namespace DORLERIA.Publications
{
    public interface IPublicationManager
    {
    }
}
