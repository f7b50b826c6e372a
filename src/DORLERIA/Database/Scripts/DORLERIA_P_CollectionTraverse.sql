create procedure DORLERIA_P_CollectionTraverse
    @CollectionURI      varchar(1024),
    @ContainerTime      datetime,
    @ItemPath           varchar(1024)
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    -- the incarnation of the live item at the path, under the incarnation of its container
    select IncarnationTime
    from DORLERIA_CHANGE
    where CollectionID = @CollectionID and ItemPath = @ItemPath and IsCurrent = 1 and Kind <> 3
        and (Depth = 0 or ContainerTime = @ContainerTime)
end
