namespace DORLERIA.Publications
{
    public enum MessageOrigin
    {
        Publication = 0
    }
}
