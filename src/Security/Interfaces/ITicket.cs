namespace Security.Interfaces
{
    public interface ITicket
    {
    }
}
