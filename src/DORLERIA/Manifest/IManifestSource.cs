namespace DORLERIA.Manifest
{
    public interface IManifestSource
    {
    }
}
