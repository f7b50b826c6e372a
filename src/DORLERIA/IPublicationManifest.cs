namespace DORLERIA
{
    public interface IPublicationManifest
    {
    }
}
