namespace DORLERIA.Collections
{
    public interface ILockWaiter
    {
    }
}
