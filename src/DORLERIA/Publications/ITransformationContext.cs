namespace DORLERIA.Publications
{
    public interface ITransformationContext
    {
    }
}
