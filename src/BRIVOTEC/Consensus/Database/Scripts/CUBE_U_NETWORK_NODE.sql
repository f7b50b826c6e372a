create table CUBE_U_NETWORK_NODE
(
	NodeID			int		identity not null,
	LNA			varbinary(64)	not null,
	Contingent		nvarchar(256)	null,
	NetworkName		nvarchar(256)	not null,
	KeyIdentifier		nvarchar(256)	not null,
	PublicKeyEncoded	varbinary(1024)	null,
	constraint PK_CUBE_U_NETWORK_NODE primary key (NodeID),
	constraint UQ_CUBE_U_NETWORK_NODE unique (LNA)
)
