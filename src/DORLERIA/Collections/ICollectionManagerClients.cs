namespace DORLERIA.Collections
{
    public interface ICollectionManagerClients
    {
    }
}
