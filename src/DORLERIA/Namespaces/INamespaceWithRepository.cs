namespace DORLERIA.Namespaces
{
    public interface INamespaceWithRepository
    {
    }
}
