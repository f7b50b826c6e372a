namespace DORLERIA.Security
{
    public interface ITrustMonitor
    {
    }
}
