namespace DORLERIA.Publications
{
    public interface IPublicationService
    {
    }
}
