namespace DORLERIA
{
    public interface INamespaceIO
    {
    }
}
