create procedure DORLERIA_P_ReplicationSetup
    @Timestamp          datetime,
    @CollectionURI      varchar(1024),
    @RepositoryURI      varchar(1024),
    @CollectionManifest image,
    @ManifestKey        varbinary(32),
    @IsDisabled         int
as
begin
    declare @CollectionID int
    declare @RepositoryID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    if @CollectionID is null
        raiserror('E4265-21: DORLERIA replication collection was not registered.', 16, 1)
    else
    begin
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
        if @RepositoryID is null
        begin
            insert into DORLERIA_REPOSITORY (RepositoryURI, RTS) values (@RepositoryURI, @Timestamp)
            select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
        end
        if exists (select RepositoryID from DORLERIA_REPLICATION where CollectionID = @CollectionID and RepositoryID = @RepositoryID)
            update DORLERIA_REPLICATION set CollectionManifest = @CollectionManifest, ManifestKey = @ManifestKey, IsDisabled = @IsDisabled
            where CollectionID = @CollectionID and RepositoryID = @RepositoryID
        else
            insert into DORLERIA_REPLICATION (CollectionID, RepositoryID, CollectionManifest, ManifestKey, IsDisabled, RTS)
                values (@CollectionID, @RepositoryID, @CollectionManifest, @ManifestKey, @IsDisabled, @Timestamp)
    end
end
