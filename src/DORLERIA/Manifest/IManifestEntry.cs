namespace DORLERIA.Manifest
{
    public interface IManifestEntry
    {
    }
}
