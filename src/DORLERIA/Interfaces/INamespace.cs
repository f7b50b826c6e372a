namespace DORLERIA.Interfaces
{
    /// <summary>A namespace as a file system mounts it: its tree is read and written through <see cref="INamespaceIO"/>.</summary>
    public interface INamespace : INamespaceIO
    {
    }
}
