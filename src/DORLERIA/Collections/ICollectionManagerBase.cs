namespace DORLERIA.Collections
{
    public interface ICollectionManagerBase
    {
    }
}
