namespace DORLERIA.FileSystems
{
    public interface IFileSystemProjector
    {
    }
}
