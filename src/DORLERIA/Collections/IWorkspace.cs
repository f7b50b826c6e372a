namespace DORLERIA.Collections
{
    public interface IWorkspace
    {
    }
}
