namespace DORLERIA.Streams
{
    public interface IStreamLocator
    {
    }
}
