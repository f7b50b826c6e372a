create table CUBE_U_ATTACHMENT
(
	AttachmentID		int		identity not null,
	AttachmentKey		varbinary(32)	not null,
	MLID			int		not null,
	AttachmentKind		int		not null,
	LNA			varbinary(64)	not null,
	ConsensusKey		varbinary(32)	not null,
	MasterTimestamp		datetime	not null,
	Position		int		not null,
	ContentType		nvarchar(256)	not null,
	ContentIndex		nvarchar(256)	null,
	ContentKey		varbinary(64)	null,
	Content			varbinary(1024)	null,
	InsertTime		datetime	not null,
	UpdateTime		datetime	not null,
	UserName		nvarchar(256)	not null,
	constraint PK_CUBE_U_ATTACHMENT primary key (AttachmentID),
	constraint UQ_CUBE_U_ATTACHMENT unique (AttachmentKey)
)
