namespace DORLERIA.Collections
{
    public interface ICollectionHost
    {
    }
}
