create table CUBE_U_CONSENSUS_KEY
(
	ConsensusKey		varbinary(32)	not null,
	DigestedText		nvarchar(1024)	null,
	CaptureTimestamp	datetime	not null,
	constraint PK_CUBE_U_CONSENSUS_KEY primary key (ConsensusKey)
)
