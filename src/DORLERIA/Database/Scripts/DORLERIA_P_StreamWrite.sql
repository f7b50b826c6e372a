create procedure DORLERIA_P_StreamWrite
    @Timestamp          datetime,
    @CollectionID       int,
    @RepositoryURI      varchar(1024),
    @ContentKey         varbinary(32),
    @ContentLength      bigint,
    @StreamLocator      varbinary(1024),
    @LocatorDigest      varbinary(32),
    @ChangeSet          int,
    @ContentClass       int,
    @IsAggregated       int
as
begin
    declare @RepositoryID int
    declare @LocatorID int
    declare @StreamID int
    select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    if @RepositoryID is null
    begin
        insert into DORLERIA_REPOSITORY (RepositoryURI, RTS) values (@RepositoryURI, @Timestamp)
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    end
    select @LocatorID = LocatorID from DORLERIA_STREAM_LOCATOR where LocatorDigest = @LocatorDigest
    if @LocatorID is null
    begin
        insert into DORLERIA_STREAM_LOCATOR (LocatorDigest, StreamLocator, ContentKey, ContentLength, RTS)
            values (@LocatorDigest, @StreamLocator, @ContentKey, @ContentLength, @Timestamp)
        select @LocatorID = LocatorID from DORLERIA_STREAM_LOCATOR where LocatorDigest = @LocatorDigest
    end
    insert into DORLERIA_STREAM_REPOSITORY (CollectionID, RepositoryID, ChangeSetID, LocatorID, ContentKey, ContentClass, IsAggregated, RTS)
        values (@CollectionID, @RepositoryID, @ChangeSet, @LocatorID, @ContentKey, @ContentClass, @IsAggregated, @Timestamp)
    select @StreamID = StreamID from DORLERIA_STREAM_REPOSITORY where CollectionID = @CollectionID and RTS = @Timestamp
    update DORLERIA_COLLECTION set LastChangeRTS = @Timestamp where CollectionID = @CollectionID
    select 6, @StreamID, 1
end
