create procedure DORLERIA_P_Replication_PULL
    @CollectionURI      varchar(1024),
    @UseAggregate       int,
    @RecordCountLimit   int,
    @RepositoryURI      varchar(1024) = null,
    @LastRTS            datetime = null
as
begin
    declare @CollectionID int
    declare @RepositoryID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    if not (@RepositoryURI is null)
    begin
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
        -- without a time of its own, the pull goes on from what was replicated to the repository
        if @LastRTS is null
            select @LastRTS = LastReplicatedRTS from DORLERIA_REPLICATION where CollectionID = @CollectionID and RepositoryID = @RepositoryID
    end
    -- the streams written since, in the order written; those of change-sets that came from the
    -- repository are not sent back, nor, with aggregation, those an aggregate holds
    select top (@RecordCountLimit) 1, s.RTS, s.ContentClass, s.ContentKey, l.StreamLocator, cs.ChangeSetIdentifier, cs.ChangeSetTime, u.UserName
    from DORLERIA_STREAM_REPOSITORY s
        join DORLERIA_STREAM_LOCATOR l on l.LocatorID = s.LocatorID
        join DORLERIA_CHANGE_SET cs on cs.ChangeSetID = s.ChangeSetID
        join DORLERIA_USER u on u.UserID = cs.UserID
    where s.CollectionID = @CollectionID
        and (@LastRTS is null or s.RTS > @LastRTS)
        and (@RepositoryID is null or cs.RepositoryID is null or cs.RepositoryID <> @RepositoryID)
        and (@UseAggregate = 0 or cs.AggregatedBy is null)
    order by s.RTS
end
