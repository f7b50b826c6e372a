namespace DORLERIA.Repositories
{
    public enum RepositoryFeature
    {
        None = 0,
        IsUserCatalog = 1
    }
}
