create table CUBE_U_MASTER_ACTIVE
(
	LNA			varbinary(64)	not null,
	ConsensusKey		varbinary(32)	not null,
	MLID			int		not null,
	MasterTimestamp		datetime	not null,
	ActiveDisposition	int		not null,
	CaptureTimestamp	datetime	not null,
	constraint PK_CUBE_U_MASTER_ACTIVE primary key (LNA, ConsensusKey)
)
