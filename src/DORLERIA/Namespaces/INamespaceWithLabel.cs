namespace DORLERIA.Namespaces
{
    public interface INamespaceWithLabel
    {
    }
}
