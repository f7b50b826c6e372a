namespace DORLERIA.Collections
{
    public enum LockState
    {
        Initial = 0,
        Waiting,
        Active,
        Released,
        Cancelled
    }
}
