namespace DORLERIA.Namespaces
{
    public interface INamespaceWithURI
    {
    }
}
