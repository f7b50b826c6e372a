namespace DORLERIA
{
    public interface IRepository
    {
    }
}
