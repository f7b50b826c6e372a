namespace DORLERIA.Local
{
    /// <summary>
    /// Tells about the volume that holds a local path.
    /// </summary>
    public interface ILocalFileSystemVolumeManager
    {
        LocalVolumeInformation GetVolumeInformation(string path);
    }
}
