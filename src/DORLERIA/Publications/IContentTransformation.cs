namespace DORLERIA.Publications
{
    public interface IContentTransformation
    {
    }
}
