namespace DORLERIA.Manifest
{
    public interface IManifestCache
    {
    }
}
