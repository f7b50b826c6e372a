namespace DORLERIA.Namespaces
{
    public interface INamespaceChangeSetStores
    {
    }
}
