namespace DORLERIA.Collections
{
    public interface ICollectionManagerEntry
    {
    }
}
