namespace DORLERIA.Interfaces
{
    public interface ITransferContext
    {
    }
}
