namespace DORLERIA.Collections
{
    public interface IInventoryManager
    {
    }
}
