namespace DORLERIA.Interfaces
{
    public interface IWorkspaceServices
    {
    }
}
