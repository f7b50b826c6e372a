namespace DORLERIA
{
    public interface IStreamContent
    {
    }
}
