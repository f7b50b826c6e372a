create procedure DORLERIA_P_CollectionBindings
    @CollectionURI      varchar(1024)
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    select 1, r.RepositoryURI
    from DORLERIA_REPLICATION p
        join DORLERIA_REPOSITORY r on r.RepositoryID = p.RepositoryID
    where p.CollectionID = @CollectionID and p.IsDisabled = 0
end
