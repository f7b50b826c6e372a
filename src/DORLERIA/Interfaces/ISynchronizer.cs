namespace DORLERIA.Interfaces
{
    public interface ISynchronizer
    {
    }
}
