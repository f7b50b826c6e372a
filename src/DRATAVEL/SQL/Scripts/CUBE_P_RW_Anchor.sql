create procedure CUBE_P_RW_Anchor
    @AnchorKey          varbinary(32),
    @AnchorKey20        nvarchar(32)    = null,
    @Timestamp          datetime2
as
begin
    set nocount on;
    -- an anchor exists through its attachments: nothing to store before them
    return 0;
end
