namespace DORLERIA.Namespaces
{
    public interface IRootNamespace
    {
    }
}
