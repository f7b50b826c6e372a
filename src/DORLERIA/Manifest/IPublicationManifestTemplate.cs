namespace DORLERIA.Manifest
{
    public interface IPublicationManifestTemplate
    {
    }
}
