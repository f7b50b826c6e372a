create procedure DORLERIA_P_ReplicationQuery
    @CollectionURI      varchar(1024),
    @RepositoryURI      varchar(1024)
as
begin
    -- a null URI stands for all collections, or all repositories
    select 1, c.CollectionURI, r.RepositoryURI, p.LastReplicatedRTS, c.LastChangeRTS, p.LastReceivedAT, c.InstanceKey
    from DORLERIA_REPLICATION p
        join DORLERIA_COLLECTION c on c.CollectionID = p.CollectionID
        join DORLERIA_REPOSITORY r on r.RepositoryID = p.RepositoryID
    where (@CollectionURI is null or c.CollectionURI = @CollectionURI)
        and (@RepositoryURI is null or r.RepositoryURI = @RepositoryURI)
    order by p.CollectionID
end
