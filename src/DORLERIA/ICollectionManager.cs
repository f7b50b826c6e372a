namespace DORLERIA
{
    public interface ICollectionManager
    {
    }
}
