namespace DORLERIA.Interfaces
{
    public enum TransferStatus
    {
        initial = 0,
        progress,
        completed
    }
}
