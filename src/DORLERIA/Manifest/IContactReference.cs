namespace DORLERIA.Manifest
{
    public interface IContactReference
    {
    }
}
