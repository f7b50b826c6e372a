namespace DORLERIA.Namespaces
{
    public interface IWriteContext
    {
    }
}
