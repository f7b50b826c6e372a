/*
 * Reports whether a write is still pending.
 */
namespace DORLERIA.Streams
{
    public interface IPendingWrite
    {
        bool IsPending { get; }
    }
}
