namespace DORLERIA.Collections
{
    public interface ICollectionFactory
    {
    }
}
