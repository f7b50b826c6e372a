create table CUBE_U_MASTER
(
	MLID			int		identity not null,
	ConsensusKey		varbinary(32)	not null,
	Sequence		bigint		not null,
	MasterTimestamp		datetime	not null,
	CaptureTimestamp	datetime	not null,
	ContentDigest		varbinary(32)	not null,
	ContentEncoded		varbinary(1024)	not null,
	NumberOfAttachments	int		not null,
	SAddressList		nvarchar(1024)	not null,
	constraint PK_CUBE_U_MASTER primary key (MLID),
	constraint UQ_CUBE_U_MASTER unique (ConsensusKey, Sequence)
)
