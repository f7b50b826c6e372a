/*
 * Stands in for the numeric contract of SOLDATRA's native cursor library (libdb): the one place on
 * the library's side where the instruction codes, type identifiers, status codes, operator codes and
 * flag values shared with the managed engine are written. Each block names the C# file it mirrors
 * (src/SOLDATRA/...); a change there is made here too.
 */
#ifndef VDB_CONTRACT_H
#define VDB_CONTRACT_H

/* Op/InstructionFormat.cs, Op/OpcodeClass.cs: class bits 30-31, opcode 20-29, flags 14-19,
   length or index 0-13. */
#define VDB_CLASS_SHIFT   30
#define VDB_OPCODE_SHIFT  20
#define VDB_OPCODE_MASK   0x3FF
#define VDB_FLAGS_SHIFT   14
#define VDB_FLAGS_MASK    0x3F
#define VDB_LENGTH_MASK   0x3FFF
#define VDB_CLASS_SINGLE   0
#define VDB_CLASS_DOUBLE   1
#define VDB_CLASS_VARIABLE 2
#define VDB_PAD_BYTE      0xBB   /* Interop/VmCodeWriter.cs: variable data padded to 4 bytes */
#define VDB_TYPE_COMMANDDATA 0x20 /* VmCodeWriter.WriteType: bit 0x20 marks command data */
#define VDB_TYPE_MASK     0x1F

/* Interop/InstructionCode.cs */
enum vdb_instruction {
	I_AggregateAccumulate = 1, I_BinaryOperation = 2, I_BranchIfFalse = 3, I_BranchIfTrue = 4,
	I_Call = 5, I_CallVarg = 6, I_CatalogClose = 7, I_CatalogMount = 8, I_CatalogOpen = 9,
	I_CatalogUnMount = 10, I_ConvertValue = 11, I_CursorClear = 12, I_CursorClose = 13,
	I_CursorDelete = 14, I_CursorGetField = 15, I_CursorGetProperty = 16, I_CursorInsert = 17,
	I_CursorMove = 18, I_CursorOpen = 19, I_CursorSelect = 20, I_CursorSetField = 21,
	I_CursorUpdate = 22, I_Dbcc = 23, I_DumpTable = 24, I_Duplicate = 25, I_ExecuteNoResult = 26,
	I_ExecuteWithResult = 27, I_Go = 28, I_Jump = 29, I_LoadBinary = 30, I_LoadDateTime = 31,
	I_LoadFloat = 32, I_LoadInt32 = 33, I_LoadInt64 = 34, I_LoadNull = 35, I_LoadString = 36,
	I_LockSelect = 37, I_OptionSet = 38, I_OutputSetField = 39, I_ParameterLoad = 40, I_Pop = 41,
	I_Print = 42, I_ProcedureBegin = 43, I_ProcedureEnter = 44, I_ProcedureLeave = 45,
	I_ProcedureReturn = 46, I_RaiseError = 47, I_RaiseErrorIfFalse = 48, I_RaiseErrorIfTrue = 49,
	I_RecordBegin = 50, I_RecordEnd = 51, I_RecordOutput = 52, I_RecordSelect = 53,
	I_RecordSetComplete = 54, I_RecordSetHeader = 55, I_RecordSetTrailer = 56,
	I_RowCountBranch = 57, I_RowCountComplete = 58, I_RowCountIncrement = 59, I_RowCountReset = 60,
	I_RowCountSetLimit = 61, I_SchemaCreateProcedure = 62, I_SchemaCreateSchema = 63,
	I_SchemaCreateTable = 64, I_SchemaData = 65, I_SchemaDropTable = 66, I_SchemaModified = 67,
	I_SchemaRead = 68, I_SpoolerClose = 69, I_SpoolerCreate = 70, I_SpoolerGetField = 71,
	I_SpoolerMove = 72, I_SpoolerOpen = 73, I_SpoolerOutput = 74, I_SpoolerSort = 75,
	I_StatementCompleted = 76, I_TraceControl = 77, I_TransactionBegin = 78,
	I_TransactionComplete = 79, I_UnaryOperation = 80, I_VariableGet = 81,
	I_VariableIncrement = 82, I_VariableInit = 83, I_VariableSet = 84, I_VariableWrite = 85,
	I_Warning = 86
};

/* PhysicalSchema/DataTypeIdentifier.cs */
enum vdb_type {
	T_UNDEFINED = 0, T_BIT = 1, T_INT = 2, T_BIGINT = 3, T_FLOAT = 4, T_DATETIME = 5, T_BINARY = 6,
	T_VARBINARY = 7, T_VARCHAR = 8, T_TEXT = 9, T_IMAGE = 10, T_NETWORK_CHAR = 11,
	T_NETWORK_BINARY = 12
};

/* PhysicalSchema/DB_STATUS.cs */
enum vdb_status {
	S_OK = 0, E_BAD_SCHEMA = 1001, E_CATALOG_NO_CURRENT = 1002, E_DATA_FIELD_INDEX_INVALID = 1005,
	E_DATA_RECORD_NONE = 1006, E_ENGINE_STATE = 1007, E_INSTRUCTION_ARGUMENT = 1008,
	E_INVALID_SCHEMA_IDENTIFIER = 1009, E_MORE_THAN_ONE_RECORD = 1010, E_OBJECT_EXISTS = 1011,
	E_OBJECT_NOT_FOUND = 1012, E_PARAMETER_MISSING = 1014, E_PRIMARY_KEY_MISSING = 1018,
	E_PROCEDURE_NOT_FOUND = 1019, E_RAISERROR = 1022, E_RECORD_FIELD_NULL = 1023,
	E_SCHEMA_NOT_FOUND = 1025, E_SYNTAX_ERROR = 1027, E_TABLE_UNRESOLVED = 1029,
	E_TYPE_INCOMPATIBLE = 1030, E_TYPE_UNDEFINED = 1032
};

/* PhysicalSchema/OperatorIdentifier.cs */
enum vdb_operator {
	OP_ADD = 1, OP_SUB = 2, OP_MUL = 3, OP_DIV = 4, OP_MOD = 5, OP_NEG = 6, OP_EQ = 7, OP_NE = 8,
	OP_LT = 9, OP_LE = 10, OP_GE = 11, OP_GT = 12, OP_AND = 13, OP_OR = 14, OP_NOT = 15,
	OP_BITAND = 16, OP_BITOR = 17, OP_BITNOT = 18, OP_ISNULL = 19, OP_LIKE = 20
};

/* PhysicalSchema/CursorDataClass.cs */
enum vdb_dataclass { DC_TABLE = 0, DC_SEARCH = 1, DC_INSERT = 2, DC_INSERTIDENTITY = 3 };
/* PhysicalSchema/VM_CURSOR_FLAGS.cs */
#define CF_ALLINDEXES 1
#define CF_UPDATEABLE 2
#define CF_REVERSE    4
/* Op/Cursor/CursorProperty.cs */
enum vdb_cursorproperty { CP_ISCLEARED = 0, CP_ISSELECTED = 1 };
/* PhysicalSchema/AggregateMethod.cs */
enum vdb_aggregate { AGG_MIN = 1, AGG_MAX = 2 };
/* PhysicalSchema/CatalogUnMountOption.cs */
enum vdb_unmount { UM_CURRENT = 0, UM_BYNAME = 1 };
/* LogicalSchema/SortOrder.cs */
enum vdb_sortorder { SO_ASC = 0, SO_DESC = 1 };
/* Language/Functions/FunctionIdentifier.cs */
enum vdb_function { F_CONVERT = 1 };
/* JIT/SchemaDataWriter.cs: schema object kinds */
enum vdb_schemakind { SK_SCHEMA = 1, SK_TABLE = 2, SK_PROCEDURE = 3 };
/* Op/Spooler/SpoolerCreate.cs: node types of the spooler description */
#define SPOOL_NODE_END   0x00
#define SPOOL_NODE_SLOT  0x0B
#define SPOOL_NODE_ORDER 0x0C
/* Interop/VmCodeReader.cs: schema text ends with four of these, unpadded */
#define SCHEMA_EOF 0x03
/* Op/Load/LoadDateTime.cs, DataTypes/DATETIME.cs: DATETIME is 100 ns ticks since 1601-01-01 */
#define TICKS_PER_DAY 864000000000LL

/* Tools/Build/LibraryVersionReader.cs: the version block's magic (GUID 5427DD0F-152F-4419-BC89-
   BCE2A9E12BD1 in byte order), platform 2 = Linux */
#define VDB_VERSION_MAGIC {0x0F,0xDD,0x27,0x54,0x2F,0x15,0x19,0x44,0xBC,0x89,0xBC,0xE2,0xA9,0xE1,0x2B,0xD1}
#define VDB_PLATFORM_LINUX 2

/* BlockDevices/BlockDeviceManager.cs: a directory "<container key>@<bridge address in hex>", the key
   starting with "cs:", names a catalog kept in a managed block-device container; the address is
   that of this table of managed callbacks (BlockDevices/BlockDeviceBridge.cs), reads and writes
   working as BlockDeviceFile.Read/Write over IOParameters.BufferPtr. open gets the whole key. */
#define VDB_CONTAINER_DRIVER "cs:"
typedef struct vdb_block_device_bridge {
	int (*open)(const char *containerkey, const char *filename);           /* handle > 0, else failed */
	int (*read)(int handle, long long offset, void *buffer, int length);   /* bytes read */
	int (*write)(int handle, long long offset, const void *buffer, int length); /* 0 on success */
	int (*close)(int handle);
} vdb_block_device_bridge;

#endif
