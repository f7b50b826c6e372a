namespace DORLERIA.FileSystems
{
    public interface IAggregateStreamContent
    {
    }
}
