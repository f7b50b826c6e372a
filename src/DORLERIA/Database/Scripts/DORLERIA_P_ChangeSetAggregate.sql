create procedure DORLERIA_P_ChangeSetAggregate
    @Action             varchar(32),
    @CollectionURI      varchar(1024),
    @ChangeSetID        int,
    @LimitOfRecords     int = null,
    @AggregatedBy       int = null
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    if @Action = 'read-pending'
    begin
        -- the change-sets written here since the last aggregation, in the order written
        select top (@LimitOfRecords) s.ChangeSetID, u.UserName
        from DORLERIA_CHANGE_SET s
            join DORLERIA_USER u on u.UserID = s.UserID
        where s.CollectionID = @CollectionID and s.ChangeSetID > @ChangeSetID
            and s.IsAggregate = 0 and s.AggregatedBy is null and s.RepositoryID is null
        order by s.ChangeSetID
    end
    else if @Action = 'read-changes'
    begin
        select 1, c.ItemPath, c.Kind, c.IncarnationTime, c.ChangeTime, c.ContentKey, r.RepositoryURI, l.StreamLocator,
            u.UserName, c.FileSize, c.ContainerTime, c.RTS, c.Depth, s.IsAggregated
        from DORLERIA_CHANGE c
            join DORLERIA_USER u on u.UserID = c.UserID
            left join DORLERIA_STREAM_REPOSITORY s on s.StreamID = c.StreamID
            left join DORLERIA_STREAM_LOCATOR l on l.LocatorID = s.LocatorID
            left join DORLERIA_REPOSITORY r on r.RepositoryID = s.RepositoryID
        where c.ChangeSetID = @ChangeSetID and c.CollectionID = @CollectionID
        order by c.ChangeID
    end
    else if @Action = 'discard-change-set'
    begin
        update DORLERIA_CHANGE_SET set AggregatedBy = @AggregatedBy
        where ChangeSetID = @ChangeSetID and CollectionID = @CollectionID
    end
    else
        raiserror('E4930-21: DORLERIA change-set aggregate action was not supported.', 16, 1)
end
