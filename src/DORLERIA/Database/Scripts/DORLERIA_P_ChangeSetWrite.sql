create procedure DORLERIA_P_ChangeSetWrite
    @UserName               varchar(256),
    @Timestamp              datetime,
    @CollectionID           int,
    @ChangeSetIdentifier    varchar(256),
    @ChangeSetTime          datetime,
    @ChangeSetKey           varbinary(32),
    @OriginalRepositoryURI  varchar(1024),
    @IsAggregate            int
as
begin
    declare @UserID int
    declare @RepositoryID int
    declare @ChangeSetID int
    declare @Disposition int
    select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    if @UserID is null
    begin
        insert into DORLERIA_USER (UserName, RTS) values (@UserName, @Timestamp)
        select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    end
    if not (@OriginalRepositoryURI is null)
    begin
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @OriginalRepositoryURI
        if @RepositoryID is null
        begin
            insert into DORLERIA_REPOSITORY (RepositoryURI, RTS) values (@OriginalRepositoryURI, @Timestamp)
            select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @OriginalRepositoryURI
        end
    end
    set @Disposition = 2
    select @ChangeSetID = ChangeSetID from DORLERIA_CHANGE_SET where CollectionID = @CollectionID and ChangeSetKey = @ChangeSetKey
    if @ChangeSetID is null
    begin
        insert into DORLERIA_CHANGE_SET (CollectionID, ChangeSetKey, ChangeSetIdentifier, ChangeSetTime, UserID, RepositoryID, IsAggregate, RTS)
            values (@CollectionID, @ChangeSetKey, @ChangeSetIdentifier, @ChangeSetTime, @UserID, @RepositoryID, @IsAggregate, @Timestamp)
        select @ChangeSetID = ChangeSetID from DORLERIA_CHANGE_SET where CollectionID = @CollectionID and ChangeSetKey = @ChangeSetKey
        set @Disposition = 1
    end
    select 4, @ChangeSetID, @Disposition
end
