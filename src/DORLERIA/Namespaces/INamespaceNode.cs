namespace DORLERIA.Namespaces
{
    public interface INamespaceNode
    {
    }
}
