namespace DORLERIA.Namespaces
{
    /// <summary>A namespace named by a URI.</summary>
    public interface INamespaceWithURI
    {
        string URI { get; }
    }
}
