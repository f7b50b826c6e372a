namespace DORLERIA.FileSystems
{
    public interface IFileSystemReplication
    {
    }
}
