create procedure DORLERIA_P_ReplicationControl
    @CollectionURI      varchar(1024),
    @Action             varchar(32)
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    if @Action = 'retransmit'
        -- every stream of the collection is pushed again
        update DORLERIA_REPLICATION set LastReplicatedRTS = null where CollectionID = @CollectionID
    else
        raiserror('E4265-22: DORLERIA replication control action was not supported.', 16, 1)
end
