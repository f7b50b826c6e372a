namespace DORLERIA.Namespaces
{
    /// <summary>A namespace whose stream content is stored in a repository.</summary>
    public interface INamespaceWithRepository
    {
        object Repository { get; }
    }
}
