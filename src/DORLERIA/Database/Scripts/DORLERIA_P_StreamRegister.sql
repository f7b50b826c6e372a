create procedure DORLERIA_P_StreamRegister
    @ContentKey         varbinary(32),
    @ContentLength      bigint,
    @StreamLocator      varbinary(1024),
    @LocatorDigest      varbinary(32),
    @Timestamp          datetime
as
begin
    declare @LocatorID int
    declare @Disposition int
    set @Disposition = 2
    select @LocatorID = LocatorID from DORLERIA_STREAM_LOCATOR where LocatorDigest = @LocatorDigest
    if @LocatorID is null
    begin
        insert into DORLERIA_STREAM_LOCATOR (LocatorDigest, StreamLocator, ContentKey, ContentLength, RTS)
            values (@LocatorDigest, @StreamLocator, @ContentKey, @ContentLength, @Timestamp)
        select @LocatorID = LocatorID from DORLERIA_STREAM_LOCATOR where LocatorDigest = @LocatorDigest
        set @Disposition = 1
    end
    select 6, @LocatorID, @Disposition
end
