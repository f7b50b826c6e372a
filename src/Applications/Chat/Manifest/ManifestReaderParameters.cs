namespace Applications.Chat.Manifest
{
/// <summary>
/// Manifest reader parameters.
/// </summary>
public class ManifestReaderParameters
{
    /// <summary>
    /// Path segments of the item being read, joined into a rooted URI by readers.
    /// </summary>
    public string[] Path;

    public ManifestReaderParameters()
    {
    }
}
}
