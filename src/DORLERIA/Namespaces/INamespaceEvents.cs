namespace DORLERIA.Namespaces
{
    public interface INamespaceEvents
    {
    }
}
