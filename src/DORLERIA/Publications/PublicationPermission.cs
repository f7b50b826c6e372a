namespace DORLERIA.Publications
{
    public enum PublicationPermission
    {
        read = 0,
        write,
        owner
    }
}
