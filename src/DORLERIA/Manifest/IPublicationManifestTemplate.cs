namespace DORLERIA.Manifest
{
    /// <summary>A manifest that is being built from a template before it is published.</summary>
    public interface IPublicationManifestTemplate : IPublicationManifest
    {
    }
}
