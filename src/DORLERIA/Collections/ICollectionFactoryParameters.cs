namespace DORLERIA.Collections
{
    public interface ICollectionFactoryParameters
    {
    }
}
