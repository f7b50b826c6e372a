create procedure DORLERIA_P_CollectionRegister
    @UserName           varchar(256),
    @CollectionURI      varchar(1024),
    @DisplayName        varchar(256),
    @IncarnationTime    datetime,
    @InstanceKey        varbinary(32)
as
begin
    declare @UserID int
    declare @CollectionID int
    declare @Disposition int
    select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    -- a collection may be set up without a user, its change-sets always have one
    if @UserID is null and not (@UserName is null)
    begin
        insert into DORLERIA_USER (UserName, RTS) values (@UserName, @IncarnationTime)
        select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    end
    set @Disposition = 2
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    if @CollectionID is null
    begin
        insert into DORLERIA_COLLECTION (CollectionURI, DisplayName, UserID, IncarnationTime, InstanceKey)
            values (@CollectionURI, @DisplayName, @UserID, @IncarnationTime, @InstanceKey)
        select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
        set @Disposition = 1
    end
    select 3, CollectionID, @Disposition, IncarnationTime, IncarnationTime from DORLERIA_COLLECTION where CollectionID = @CollectionID
end
