create procedure DORLERIA_P_ChangeWrite
    @UserName           varchar(256),
    @Timestamp          datetime,
    @CollectionID       int,
    @ChangeSet          int,
    @ContainerTime      datetime,
    @ContainerPath      varchar(1024),
    @ItemName           varchar(1024),
    @Depth              int,
    @Kind               int,
    @IncarnationTime    datetime,
    @ChangeTime         datetime,
    @ContentKey         varbinary(32) = null,
    @FileSize           bigint = null
as
begin
    declare @UserID int
    declare @ItemPath varchar(1024)
    declare @SortKey varchar(1024)
    declare @StreamID int
    declare @ChangeID int
    declare @IsCurrent int
    declare @CurrentTime datetime
    declare @AnchorDepth int
    declare @Anchor varchar(1024)
    declare @RelativePath varchar(1024)
    declare @OuterPath varchar(1024)
    select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    if @UserID is null
    begin
        insert into DORLERIA_USER (UserName, RTS) values (@UserName, @Timestamp)
        select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    end
    if @IncarnationTime is null
        set @IncarnationTime = @Timestamp
    if @ChangeTime is null
        set @ChangeTime = @Timestamp
    if @Depth = 0
    begin
        set @ItemPath = @ItemName
        set @SortKey = @ItemName
    end
    else
    begin
        set @ItemPath = @ContainerPath + '/' + @ItemName
        select @SortKey = SortKey from DORLERIA_NAME where CollectionID = @CollectionID and ItemPath = @ContainerPath and Anchor = @ContainerPath
        if @SortKey is null
            set @SortKey = @ContainerPath
        -- names are joined by the character 01, which sorts before every character of a name,
        -- so the descendants of an item follow it before the next of its siblings
        set @SortKey = @SortKey + '' + @ItemName
        if @ContainerTime is null
            select @ContainerTime = IncarnationTime from DORLERIA_CHANGE where CollectionID = @CollectionID and ItemPath = @ContainerPath and IsCurrent = 1
    end
    -- a change of kind any (6) holds the path to another: it keeps the live item as it is, or
    -- makes a new directory (2)
    if @Kind = 6
    begin
        select @ChangeID = ChangeID, @IncarnationTime = IncarnationTime, @ChangeTime = ChangeTime
        from DORLERIA_CHANGE where CollectionID = @CollectionID and ItemPath = @ItemPath and IsCurrent = 1 and Kind <> 3
        if not (@ChangeID is null)
        begin
            select 7, @ChangeID, 1, @IncarnationTime, @ChangeTime
            return 0
        end
        set @Kind = 2
    end
    if not (@ContentKey is null)
        select @StreamID = StreamID from DORLERIA_STREAM_REPOSITORY where ChangeSetID = @ChangeSet and ContentKey = @ContentKey and ContentClass = 0
    -- the change with the latest change time is the current one of its item
    set @IsCurrent = 1
    select @CurrentTime = ChangeTime from DORLERIA_CHANGE where CollectionID = @CollectionID and ItemPath = @ItemPath and IsCurrent = 1
    if not (@CurrentTime is null)
    begin
        if @CurrentTime > @ChangeTime
            set @IsCurrent = 0
        else
            update DORLERIA_CHANGE set IsCurrent = 0 where CollectionID = @CollectionID and ItemPath = @ItemPath and IsCurrent = 1
    end
    insert into DORLERIA_CHANGE (CollectionID, ChangeSetID, ItemPath, Depth, Kind, ContainerTime, IncarnationTime, ChangeTime, ContentKey, FileSize, StreamID, UserID, IsCurrent, RTS)
        values (@CollectionID, @ChangeSet, @ItemPath, @Depth, @Kind, @ContainerTime, @IncarnationTime, @ChangeTime, @ContentKey, @FileSize, @StreamID, @UserID, @IsCurrent, @Timestamp)
    select @ChangeID = max(ChangeID) from DORLERIA_CHANGE where CollectionID = @CollectionID and ItemPath = @ItemPath
    -- the place of the item under each of its ancestors and under the collection root
    if not exists (select ItemPath from DORLERIA_NAME where CollectionID = @CollectionID and ItemPath = @ItemPath and Anchor = @ItemPath)
    begin
        insert into DORLERIA_NAME (CollectionID, Anchor, SortKey, ItemPath, AnchorDepth, RelativePath, OuterPath)
            values (@CollectionID, @ItemPath, @SortKey, @ItemPath, @Depth, '', @ItemName)
        if @Depth = 0
            insert into DORLERIA_NAME (CollectionID, Anchor, SortKey, ItemPath, AnchorDepth, RelativePath, OuterPath)
                values (@CollectionID, '', @SortKey, @ItemPath, -1, @ItemName, @ItemName)
        else
        begin
            -- under each anchor of the container (the root at depth -1), one name further
            set @AnchorDepth = -1
            while @AnchorDepth < @Depth
            begin
                set @Anchor = null
                select @Anchor = Anchor, @RelativePath = RelativePath, @OuterPath = OuterPath
                from DORLERIA_NAME where CollectionID = @CollectionID and ItemPath = @ContainerPath and AnchorDepth = @AnchorDepth
                if not (@Anchor is null)
                begin
                    if @RelativePath = ''
                        set @RelativePath = @ItemName
                    else
                        set @RelativePath = @RelativePath + '/' + @ItemName
                    insert into DORLERIA_NAME (CollectionID, Anchor, SortKey, ItemPath, AnchorDepth, RelativePath, OuterPath)
                        values (@CollectionID, @Anchor, @SortKey, @ItemPath, @AnchorDepth, @RelativePath, @OuterPath + '/' + @ItemName)
                end
                set @AnchorDepth = @AnchorDepth + 1
            end
        end
    end
    select 7, @ChangeID, 1, @IncarnationTime, @ChangeTime
end
