namespace DORLERIA.Collections
{
    public interface ICollectionPresenter
    {
    }
}
