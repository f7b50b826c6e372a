namespace DORLERIA.Replication
{
    public enum ReplicationElementTag
    {
        EndOfRecord = 0,
        ChangeSet,
        ChangeSetIdentifier,
        ChangeSetTime,
        CollectionManifest4381,
        CollectionURI,
        Content,
        ContentKey,
        ContentType,
        DisplayName,
        KeyIdentifier,
        Locator,
        Manifest,
        ProtectedPublication,
        PublicationKey,
        RepositoryLocations,
        UserName
    }
}
