namespace DORLERIA.Repositories
{
    public enum RepositoryManifestStatus
    {
        Unavailable = 0,
        Available,
        Error
    }
}
