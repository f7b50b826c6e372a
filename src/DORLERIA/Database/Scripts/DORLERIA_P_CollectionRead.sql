create procedure DORLERIA_P_CollectionRead
    @CollectionURI      varchar(1024),
    @ItemPathPrefix     varchar(1024),
    @IncludeDeleted     int,
    @MinDepth           int,
    @MaxDepth           int,
    @TrimLength         int
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    -- the items under the prefix, named from the prefix (or, when the prefix item itself is
    -- asked for, from its container), each after its container
    select 1,
        case when @MinDepth <= n.AnchorDepth then n.OuterPath else n.RelativePath end,
        c.Kind, c.IncarnationTime, c.ChangeTime, c.ContentKey, r.RepositoryURI, l.StreamLocator,
        u.UserName, c.FileSize, c.ContainerTime, c.RTS, c.Depth, s.IsAggregated
    from DORLERIA_NAME n
        join DORLERIA_CHANGE c on c.CollectionID = n.CollectionID and c.ItemPath = n.ItemPath
        join DORLERIA_USER u on u.UserID = c.UserID
        left join DORLERIA_STREAM_REPOSITORY s on s.StreamID = c.StreamID
        left join DORLERIA_STREAM_LOCATOR l on l.LocatorID = s.LocatorID
        left join DORLERIA_REPOSITORY r on r.RepositoryID = s.RepositoryID
    where n.CollectionID = @CollectionID and n.Anchor = @ItemPathPrefix
        and c.IsCurrent = 1 and c.Depth >= @MinDepth and c.Depth <= @MaxDepth
        and (@IncludeDeleted <> 0 or c.Kind <> 3)
    order by n.SortKey
end
