namespace DORLERIA
{
    public interface IStreamRepository
    {
    }
}
