create procedure DORLERIA_P_CollectionDelete
    @CollectionURI      varchar(1024)
as
begin
    declare @CollectionID int
    select @CollectionID = CollectionID from DORLERIA_COLLECTION where CollectionURI = @CollectionURI
    delete DORLERIA_NAME where CollectionID = @CollectionID
    delete DORLERIA_CHANGE where CollectionID = @CollectionID
    delete DORLERIA_STREAM_REPOSITORY where CollectionID = @CollectionID
    delete DORLERIA_CHANGE_SET where CollectionID = @CollectionID
    delete DORLERIA_REPLICATION where CollectionID = @CollectionID
    delete DORLERIA_COLLECTION where CollectionID = @CollectionID
end
