namespace DORLERIA.Interfaces
{
    public interface IDashboardManager
    {
    }
}
