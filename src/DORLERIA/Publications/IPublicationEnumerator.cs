namespace DORLERIA.Publications
{
    public interface IPublicationEnumerator
    {
    }
}
