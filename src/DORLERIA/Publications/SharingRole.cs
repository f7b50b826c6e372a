namespace DORLERIA.Publications
{
    public enum SharingRole
    {
        Unspecified = 0,
        Reader,
        Contributor,
        Administrator,
        Owner,
        Recipient
    }
}
