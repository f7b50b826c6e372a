namespace DORLERIA.Interfaces
{
    public interface IFileAccessor
    {
    }
}
