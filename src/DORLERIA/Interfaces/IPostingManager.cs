namespace DORLERIA.Interfaces
{
    public interface IPostingManager
    {
    }
}
