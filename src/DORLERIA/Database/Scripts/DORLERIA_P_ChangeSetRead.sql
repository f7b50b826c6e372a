create procedure DORLERIA_P_ChangeSetRead
    @CollectionURI      varchar(1024),
    @ChangeSetKey       varbinary(32)
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    select 4, s.ChangeSetIdentifier, s.ChangeSetTime, u.UserName
    from DORLERIA_CHANGE_SET s
        join DORLERIA_USER u on u.UserID = s.UserID
    where s.CollectionID = @CollectionID and s.ChangeSetKey = @ChangeSetKey
end
