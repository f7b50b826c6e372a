namespace DORLERIA.Streams
{
    public interface IStreamRepositoryStreamInfo
    {
    }
}
