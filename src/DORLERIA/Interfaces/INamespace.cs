namespace DORLERIA.Interfaces
{
    public interface INamespace
    {
    }
}
