create procedure DORLERIA_P_ReplicationReport
    @Timestamp          datetime,
    @CollectionURI      varchar(1024),
    @RepositoryURI      varchar(1024),
    @LastReplicatedRTS  datetime,
    @LastReceivedAT     datetime,
    @ErrorMessage       varchar(256)
as
begin
    declare @CollectionID int
    declare @RepositoryID int
    declare @Unset datetime
    -- a time not reported comes as the first time there is (0001-01-01, sent as 1601-01-01)
    set @Unset = '1601-01-02'
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    if @LastReplicatedRTS > @Unset
        update DORLERIA_REPLICATION set LastReplicatedRTS = @LastReplicatedRTS
        where CollectionID = @CollectionID and RepositoryID = @RepositoryID
    if @LastReceivedAT > @Unset
        update DORLERIA_REPLICATION set LastReceivedAT = @LastReceivedAT
        where CollectionID = @CollectionID and RepositoryID = @RepositoryID
    update DORLERIA_REPLICATION set ErrorMessage = @ErrorMessage
    where CollectionID = @CollectionID and RepositoryID = @RepositoryID
end
