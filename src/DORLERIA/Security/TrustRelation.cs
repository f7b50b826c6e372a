namespace DORLERIA.Security
{
    public enum TrustRelation
    {
        Unspecified = 0,
        Generic,
        Repository,
        User
    }
}
