namespace DORLERIA
{
    public interface IRepositoryLocator
    {
    }
}
