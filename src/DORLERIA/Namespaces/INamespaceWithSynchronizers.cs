namespace DORLERIA.Namespaces
{
    public interface INamespaceWithSynchronizers
    {
    }
}
