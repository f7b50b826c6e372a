namespace DORLERIA.Streams
{
    public interface IStreamRepositoryEnumerable
    {
    }
}
