namespace DORLERIA.Namespaces
{
    public interface IWriteContextRoot
    {
    }
}
